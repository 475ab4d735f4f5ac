namespace cipupdater
{
    /// <summary>
    /// A location id installed on this machine and its update status.
    /// </summary>
    public class LID
    {
        public const string IDLE = "Idle";

        public string Name { get; set; }
        public string Status { get; set; }

        public LID(string name, string status)
        {
            Name = name;
            Status = status;
        }
    }
}
