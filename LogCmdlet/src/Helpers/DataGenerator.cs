/*
 * Produces a random string drawn from a fixed set of letters, digits and punctuation, using one
 * shared Random instance.
 */
using System;
using System.Linq;

namespace LogCmdlet.Helpers
{
    static class DataGenerator
    {
        static Random random = new Random();
        internal static string RandomString(int minLength = 1, int maxLength = 100)
        {

            if (minLength < 0)
            {
                minLength = 0;
            }
            // The upper bound is exclusive, so the defaults give 1 to 99 characters, and a
            // maxLength below minLength throws.
            int stringLength = random.Next(minLength, maxLength);
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()aqwertyuiop[]';lkjhgfdsazxcvbnm,./", stringLength).Select(s => s[random.Next(s.Length)]).ToArray());
        }
    }
}
