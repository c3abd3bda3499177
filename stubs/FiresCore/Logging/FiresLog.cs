// Stand-in for FiresCore.Logging.FiresLog (FiresUnifiedCore): a per-mod logger over a BepInEx
// ManualLogSource; Verbose lines are written only while the mod's delegate says so.
using System;
using BepInEx.Logging;

namespace FiresCore.Logging
{
    public class FiresLog
    {
        private readonly ManualLogSource _source;
        private readonly Func<bool> _verbose;

        public FiresLog(string source, Func<bool> verbose)
        {
            _source = Logger.CreateLogSource(string.IsNullOrEmpty(source) ? "FiresCore" : source);
            _verbose = verbose;
        }

        public string SourceName => _source.SourceName;

        /// <summary>Asks the delegate each time; a missing or throwing delegate means off.</summary>
        public bool VerboseEnabled
        {
            get
            {
                if (_verbose == null) return false;
                try
                {
                    return _verbose();
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Info(string message)
        {
            _source.LogInfo(message);
        }

        public void Verbose(string message)
        {
            if (VerboseEnabled) _source.LogInfo("[verbose] " + message);
        }

        public void Warning(string message)
        {
            _source.LogWarning(message);
        }

        public void Error(string message)
        {
            _source.LogError(message);
        }
    }
}
