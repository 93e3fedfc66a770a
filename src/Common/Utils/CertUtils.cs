namespace Common.Utils
{
    public static class CertUtils
    {
        /// <summary>
        /// Value of one component of a distinguished name as .NET writes it ("O=B, CN=A"), with
        /// quotes removed, or null when the name has no such component.
        /// </summary>
        public static string GetDNComponent(string dn, string component)
        {
            if (dn == null) return null;
            bool quoted = false;
            int start = 0;
            for (int i = 0; i <= dn.Length; i++)
            {
                if (i < dn.Length && dn[i] == '"') quoted = !quoted;
                if (i == dn.Length || (!quoted && (dn[i] == ',' || dn[i] == ';' || dn[i] == '+')))
                {
                    string part = dn.Substring(start, i - start).Trim();
                    int eq = part.IndexOf('=');
                    if (eq > 0 && part.Substring(0, eq).Trim().Equals(component, System.StringComparison.OrdinalIgnoreCase))
                    {
                        string value = part.Substring(eq + 1).Trim();
                        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        {
                            value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
                        }
                        return value;
                    }
                    start = i + 1;
                }
            }
            return null;
        }
    }
}
