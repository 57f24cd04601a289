using System.Collections.Generic;
using System.Linq;

namespace SharedModels.ConfigEntities
{
    /// <summary>
    /// A list that equals another when their items are equal in the same order.
    /// </summary>
    public class ConfigCollection<T> : List<T>
    {
        public override bool Equals(object obj)
        {
            return obj is ConfigCollection<T> other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            return this.Aggregate(Count, (hash, item) => hash * 31 + (item?.GetHashCode() ?? 0));
        }
    }
}
