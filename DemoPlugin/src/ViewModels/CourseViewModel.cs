using System;
using GalaSoft.MvvmLight;
using DemoPlugin.Model;
using RenviNor.WpfShellPlugin.Utility;
using RenviNor.OSGi;
using System.ComponentModel.DataAnnotations;

namespace DemoPlugin.ViewModels
{
    /// <summary>
    /// Form-side copy of Course; ModelId carries the entity key unchanged.
    /// </summary>
    public class CourseViewModel : ValidationViewModelBase
    {
        /// <summary>
        /// The <see cref="ModelId" /> property's name.
        /// </summary>
        public const string ModelIdPropertyName = "ModelId";

        /// <summary>
        /// The <see cref="Id" /> property's name.
        /// </summary>
        public const string IdPropertyName = "Id";

        /// <summary>
        /// The <see cref="Name" /> property's name.
        /// </summary>
        public const string NamePropertyName = "Name";

        private Guid _modelId;

        /// <summary>
        /// Gets the unique model ID.
        /// </summary>
        public Guid ModelId
        {
            get
            {
                return _modelId;
            }

            set
            {
                // The lambda form binds notifications to the property's name, so renaming stays in
                // step.
                Set<Guid>(() => ModelId, ref _modelId, value);
            }
        }

        /// <summary>
        /// Required treats null, empty and blank-only text as missing; the message is what users
        /// see.
        /// </summary>
        private string _id;

        /// <summary>
        /// Gets the course's ID.
        /// </summary>
        [Required(ErrorMessage = "编号不能为空")]
        public string Id
        {
            get
            {
                return _id;
            }

            set
            {
                Set<string>(() => Id, ref _id, value);
            }
        }

        /// <summary>
        /// Same rule as Id: a blank name counts as missing.
        /// </summary>
        private string _name;

        /// <summary>
        /// Gets the course's name.
        /// </summary>
        [Required(ErrorMessage = "课程名称不能为空")]
        public string Name
        {
            get
            {
                return _name;
            }

            set
            {
                Set<string>(() => Name, ref _name, value);
            }
        }


        /// <summary>
        /// Initializes a new instance of the CourseViewModel class.
        /// </summary>
        public CourseViewModel()
        {
            // Sets the field directly, so no change notice fires during construction. Every new
            // instance gets a fresh key, so editing an existing course needs its stored ModelId
            // copied in.
            _modelId = Guid.NewGuid();
        }
    }
}
