/*
 * One configuration log event: its text, its source and any exception.
 */
using System;

namespace ConfigManager.Entites
{
    public class LogRecordEntity
    {
        public string Message { get; set; }
        public string SourceName { get; set; }
        public Exception Exception { get; set; }
    }
}
