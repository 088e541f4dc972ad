using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.CodeDom.Compiler;

namespace RenviNor.BundleManagementService.BundleRepository
{
	[GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
	[SerializableAttribute()]
	[DebuggerStepThroughAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
	[XmlInclude(typeof(InstalledBundle))]
	[XmlInclude(typeof(BundleDetails))]
	[XmlInclude(typeof(ResolvedBundle))]
	[XmlInclude(typeof(RequestBundle))]
	public class BundleBase
	{

		private string defaultPluginsDirectoryField;

		private string symbolicNameField;

		private string versionField;

		[XmlElement(IsNullable = true)]
		public string DefaultPluginsDirectory
		{
			get
			{
				return this.defaultPluginsDirectoryField;
			}
			set
			{
				this.defaultPluginsDirectoryField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string SymbolicName
		{
			get
			{
				return this.symbolicNameField;
			}
			set
			{
				this.symbolicNameField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string Version
		{
			get
			{
				return this.versionField;
			}
			set
			{
				this.versionField = value;
			}
		}
	}

	[GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
	[SerializableAttribute()]
	[DebuggerStepThroughAttribute()]
	[DesignerCategoryAttribute("code")]
	[XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
	public class BundleDetails : BundleBase, IComparable
	{
		public bool HasNewVersion { get; set; }

		public string NewVersionText
		{
			get
			{
				if (!this.HasNewVersion)
				{
					return "";
				}
				return "是";
			}
		}

		public int CompareTo(object obj)
		{
			if (obj == null || !(obj is BundleDetails))
			{
				return 1;
			}
			BundleDetails other = obj as BundleDetails;
			if (this.HasNewVersion && !other.HasNewVersion)
			{
				return -1;
			}
			if (!this.HasNewVersion && other.HasNewVersion)
			{
				return 1;
			}
			return string.Compare(this.Name, other.Name);
		}

		private NetfxVersion builtNetfxVersionField;

		private bool builtNetfxVersionFieldSpecified;

		private int bundleIDField;

		private bool bundleIDFieldSpecified;

		private NetfxVersion[] compatibleNetfxVersionsField;

		private RuntimeCategory[] compatibleRuntimeCategoriesField;

		private string descriptionField;

		private string detailsUrlField;

		private string developerField;

		private int downloadTimesField;

		private bool downloadTimesFieldSpecified;

		private string introductionField;

		private string nameField;

		private DateTime updateDateField;

		private bool updateDateFieldSpecified;

		public NetfxVersion BuiltNetfxVersion
		{
			get
			{
				return this.builtNetfxVersionField;
			}
			set
			{
				this.builtNetfxVersionField = value;
			}
		}

		[XmlIgnoreAttribute()]
		public bool BuiltNetfxVersionSpecified
		{
			get
			{
				return this.builtNetfxVersionFieldSpecified;
			}
			set
			{
				this.builtNetfxVersionFieldSpecified = value;
			}
		}

		public int BundleID
		{
			get
			{
				return this.bundleIDField;
			}
			set
			{
				this.bundleIDField = value;
			}
		}

		[XmlIgnoreAttribute()]
		public bool BundleIDSpecified
		{
			get
			{
				return this.bundleIDFieldSpecified;
			}
			set
			{
				this.bundleIDFieldSpecified = value;
			}
		}

		[XmlArray(IsNullable = true)]
		[XmlArrayItem(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.Models", IsNullable = false)]
		public NetfxVersion[] CompatibleNetfxVersions
		{
			get
			{
				return this.compatibleNetfxVersionsField;
			}
			set
			{
				this.compatibleNetfxVersionsField = value;
			}
		}

		[XmlArray(IsNullable = true)]
		[XmlArrayItem(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.Models", IsNullable = false)]
		public RuntimeCategory[] CompatibleRuntimeCategories
		{
			get
			{
				return this.compatibleRuntimeCategoriesField;
			}
			set
			{
				this.compatibleRuntimeCategoriesField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string Description
		{
			get
			{
				return this.descriptionField;
			}
			set
			{
				this.descriptionField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string DetailsUrl
		{
			get
			{
				return this.detailsUrlField;
			}
			set
			{
				this.detailsUrlField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string Developer
		{
			get
			{
				return this.developerField;
			}
			set
			{
				this.developerField = value;
			}
		}

		public int DownloadTimes
		{
			get
			{
				return this.downloadTimesField;
			}
			set
			{
				this.downloadTimesField = value;
			}
		}

		[XmlIgnoreAttribute()]
		public bool DownloadTimesSpecified
		{
			get
			{
				return this.downloadTimesFieldSpecified;
			}
			set
			{
				this.downloadTimesFieldSpecified = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string Introduction
		{
			get
			{
				return this.introductionField;
			}
			set
			{
				this.introductionField = value;
			}
		}

		[XmlElement(IsNullable = true)]
		public string Name
		{
			get
			{
				return this.nameField;
			}
			set
			{
				this.nameField = value;
			}
		}

		public DateTime UpdateDate
		{
			get
			{
				return this.updateDateField;
			}
			set
			{
				this.updateDateField = value;
			}
		}

		[XmlIgnoreAttribute()]
		public bool UpdateDateSpecified
		{
			get
			{
				return this.updateDateFieldSpecified;
			}
			set
			{
				this.updateDateFieldSpecified = value;
			}
		}
	}

}
