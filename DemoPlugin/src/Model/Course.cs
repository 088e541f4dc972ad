using System;
using System.ComponentModel.DataAnnotations;

namespace DemoPlugin.Model
{
    /// <summary>
    /// Entity Framework keys rows on ModelId; Id is the course number, not the key.
    /// </summary>
    public class Course
    {
        /// <summary>
        /// Gets or sets the unique model ID.
        /// </summary>
        [Key]
        public Guid ModelId { get; set; }

        /// <summary>
        /// Gets or sets the course's ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the course's name.
        /// </summary>
        public string Name { get; set; }
    }
}
