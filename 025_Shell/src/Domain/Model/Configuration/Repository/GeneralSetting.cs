namespace Shell.Domain.Model.Configuration.Repository
{
    using System;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Class to wrap a configuration item. 
    /// </summary>
    public class GeneralSetting
    {
        /// <summary>
        /// Gets or sets Name 
        /// </summary>
        [Key]
        [StringLength(60, MinimumLength = 2)]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets Type
        /// </summary>
        [StringLength(20, MinimumLength = 2)]
        [Required]
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets Value
        /// </summary>
        [StringLength(200)]
        public string Value { get; set; }
    }    
}
