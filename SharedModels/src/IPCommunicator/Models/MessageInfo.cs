namespace IPCommunicator.Models
{
    /// <summary>
    /// What goes over the runner's pipe in each direction.
    /// </summary>
    public class MessageInfo
    {
        public string Data { get; set; }
        public string Header { get; set; }
    }
}
