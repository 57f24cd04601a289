/*
 * A rotation record with a key ID and an optional time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace LogCmdlet.Models
{
    public class Rotations
    {
        [Key]
        public int ID { get; set; }
        public DateTime? RotationTime { get; set; }
    }
}
