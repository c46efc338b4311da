using System;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Identifies a format by its fixed GUID and its name.
    /// </summary>
    public class FormatId
    {
        public FormatId(Guid inGuid, string inName)
        {
            Guid = inGuid;
            Name = inName;
        }

        public Guid Guid { get; }

        public string Name { get; }
    }
}
