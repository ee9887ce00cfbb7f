namespace Common
{
    /// <summary>
    /// One named value, looked up by name through NameValueExtensions.
    /// </summary>
    public class NameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
