namespace Garsania.Setup
{
    /// <summary>
    /// A named error: its code, name, severity and telemetry code.
    /// </summary>
    public sealed class CatalogEntry
    {
        /// <summary>
        /// Sev holds the severity argument; Tel the telemetry code.
        /// </summary>
        public string Code;
        public string Name;
        public string Sev;
        public string Tel;

        public CatalogEntry(string code, string name, string severity, string tel)
        {
            Code = code;
            Name = name;
            Sev = severity;
            Tel = tel;
        }
    }
}
