/*
 * Constants of the Jura Platform: module and licence names, the name a machine shows while
 * pairing, configuration step ids, each prompt's id, caption and description, the key that holds
 * saved credentials, and separators for lists.
 */
namespace SOLNOTEC.SDK.Jura.Platform
{
    public partial class Platform
    {
        /* Module name for traces, and the licence product id */
        public const string EXT_MODULE = "Jura";
        public const string EXT_NAME = "SOLNOTEC.SOLNOTEC.Jura";

        /* The name a Jura machine shows while pairing */
        private const string _APP_NAME = "Crestron Home";

        /// <summary>
        /// Same step id the example applies as "config".
        /// </summary>
        private const string _STEP_CONFIG = "config";
        private const string _STEP_PROPERTIES = "properties";

        /// <summary>
        /// The prompt ids Address, PIN, Drinks and Test are the keys the example passes in its
        /// configuration values.
        /// </summary>
        private const string _STR_ADDRESS = "Address";
        private const string _STR_ADDRESS_NAME = "Machine Address";
        private const string _STR_ADDRESS_DESC = "IP address of each Jura machine, as host or host:port, separated by commas";
        private const string _STR_KEY = "PIN";
        private const string _STR_KEY_NAME = "Machine PIN";
        private const string _STR_KEY_DESC = "The 4-digit PIN the machine displays when pairing";
        private const string _BOOL_TEST = "Test";
        private const string _BOOL_TEST_NAME = "Test Connection";
        private const string _BOOL_TEST_DESC = "Close and link every machine again";
        private const string _STR_APP_DRINKS = "Drinks";
        private const string _STR_APP_DRINKS_NAME = "Drink Names";
        private const string _STR_APP_DRINKS_DESC = "Own names for drinks by their hex code, as 02=My Shot;03=Big Cup";

        /* Saved credential of each machine paired before, as ID=credential lines */
        private const string _SAVED_JURA_KEYS = "JuraKeys";

        private const string _VALUE_EMPTY_STR = "";
        private const string _COMMA_NEWLINE = ",\n";
        /// <summary>
        /// The second set also splits on spaces, so a value holding a space, such as a drink name,
        /// would be cut by it.
        /// </summary>
        private static readonly char[] _COMMA_SEMICOLON = { ',', ';' };
        private static readonly char[] _COMMA_SEMICOLON_SPACE = { ',', ';', ' ' };
    }
}
