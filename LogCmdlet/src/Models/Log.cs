/*
 * One log record whose ID is marked as the key; the level is stored as a plain int.
 */
using System.ComponentModel.DataAnnotations;

namespace LogCmdlet.Models
{
    public class Log
    {
        [Key]
        public int ID { get; set; }
        public string Message { get; set; }
        public int LogLevel { get; set; }
        public string RequestID { get; set; }
        public string IdentityValue { get; set; }
    }
}
