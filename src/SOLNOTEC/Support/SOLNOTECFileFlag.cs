using System;

namespace SOLNOTEC.Support
{
    /* A flag that is set while its file exists; notices the file appear or go. */
    public class SOLNOTECFileFlag : IDisposable
    {
        public SOLNOTECFileFlag(string folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        public bool isSet { get; private set; }

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        /* A file already there is noticed at the first check, right after the start. */
        public void Start()
        {
            _timer = new SOLNOTECTimer(check, 1.0, true, true);
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        private void check()
        {
            try
            {
                var now = SOLNOTECFile.Exists(_folder, _name);
                if (now == isSet)
                {
                    return;
                }
                isSet = now;
                onChanged?.Invoke(now);
            }
            catch (Exception e)
            {
                onException?.Invoke("File Flag " + _name, e);
            }
        }

        private readonly string _folder;
        private readonly string _name;
        private SOLNOTECTimer _timer;
    }
}
