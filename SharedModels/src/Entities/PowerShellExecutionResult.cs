using System.Collections.Generic;

namespace SharedModels.Entities
{
    /// <summary>
    /// What a request runner returns: the objects it produced and the errors it met.
    /// </summary>
    public class PowerShellExecutionResult
    {
        public List<object> Objects { get; set; } = new List<object>();
        public List<string> ErrorMessages { get; set; } = new List<string>();
    }
}
