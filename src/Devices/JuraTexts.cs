/*
 * Holds a fixed table from integer ids to display strings, some of them composite format strings
 * with placeholders. text() looks an id up and returns its string. An unknown id gives an empty
 * string instead of an exception.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /* The texts JuraDrink asks for by number: drink names and report formats. */
    public static class JuraTexts
    {
        /// <summary>
        /// The keys are opaque ids and are only ever compared for equality. In a format entry,
        /// {0:X2} prints an int as two uppercase hex digits, so 10 becomes 0A and 255 becomes FF.
        /// </summary>
        static readonly Dictionary<int, string> texts = new Dictionary<int, string>
        {
            { -377356739, "Ristretto" },
            { -377359923, "Espresso" },
            { -377359908, "Coffee" },
            { -377359919, "Cappuccino" },
            { -377359874, "Milk Coffee" },
            { -377359988, "Espresso Macchiato" },
            { -377359979, "Latte Macchiato" },
            { -377359937, "Milk Foam" },
            { -377360049, "Warm Milk" },
            { -377360038, "Hot Water" },
            { -377360022, "Milk Portion" },
            { -377360009, "2 Ristretti" },
            { -377360123, "2 Espressi" },
            { -377360110, "2 Coffees" },
            { -377360094, "Flat White" },
            { -377360078, "Lungo Barista" },
            { -377360186, "Hot Water for Green Tea" },
            { -377360170, "Cortado" },
            { -377360153, "Sweet Latte" },
            /* nameOf: code */
            { -377360143, "Drink {0:X2}" },
            /* ToString: code, name, count */
            { -377360228, "{0:X2} {1}: {2} made" },
            { -377360217, "water {0}-{1} ml" },
            { -377360306, "milk {0}-{1} s" },
            { -377360293, "foam {0}-{1} s" },
            { -377360284, "bypass {0}-{1} ml" },
            { -377360372, "milk break {0}-{1} s" },
            { -377360365, "limits not read" },
            { -377356291, ", " },
            /* JuraFound: address, name, firmware, article, serial */
            { -377360324, "{0}: {1}, firmware {2}, article {3}, serial {4}" }
        };

        /// <summary>
        /// An unknown id never throws. The caller gets string.Empty, and passing that to
        /// string.Format as the format yields an empty string, so a missing format shows as empty
        /// output rather than an error.
        /// </summary>
        public static string text(int id)
        {
            string s;
            // TryGetValue does one lookup and leaves s null on a miss, which the conditional
            // replaces with string.Empty.
            return texts.TryGetValue(id, out s) ? s : string.Empty;
        }
    }
}
