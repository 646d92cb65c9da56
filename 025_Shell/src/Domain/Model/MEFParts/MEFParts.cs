/*
 * Finds plug-in parts when constructed and exposes them as two sequences. The constructor builds a
 * MEF catalog over each immediate subdirectory of the executing assembly's folder and matches only
 * files ending in _Part.dll. It composes this instance, which fills both ImportMany fields, and
 * then logs the id and version of each part, plus the name for softphone parts. The parts come
 * from the folder's subdirectories, not from the folder itself. If the folder path cannot be
 * resolved, composition is skipped and both fields stay unset.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model.MEFParts
{
	[ExcludeFromCodeCoverage]
	public class MEFParts : IMEFParts
	{
		private const string PLUGIN_FILENAME_FILTER = "*_Part.dll";

		/// <summary>
		/// MEF assigns these fields by reflection, so warning 649 (field never assigned) is
		/// suppressed around them.
		/// </summary>
		[ImportMany(typeof(SoftphoneIntegrationPartInterface.ISoftphoneIntegrationPart))]
		#pragma warning disable 649
		private IEnumerable<SoftphoneIntegrationPartInterface.ISoftphoneIntegrationPart> softphoneIntegrationParts;

		[ImportMany(typeof(DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart))]
		private IEnumerable<DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart> deviceFamilyFactoryParts;
		#pragma warning restore 649

		public IEnumerable<SoftphoneIntegrationPartInterface.ISoftphoneIntegrationPart> SoftphoneIntegrationParts
		{
			get { return softphoneIntegrationParts; }
		}

		public IEnumerable<DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart> DeviceFamilyFactoryParts
		{
			get { return deviceFamilyFactoryParts; }
		}

		public MEFParts()
		{
			Logger.Write("Start loading MEF parts");
			LoadMEFParts();

			Logger.Write("DeviceFamilyFactoryParts:");
			foreach (DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart deviceFamilyFactoryPart in DeviceFamilyFactoryParts)
			{
				Logger.Write(string.Format("{0}, {1}", deviceFamilyFactoryPart.Id, deviceFamilyFactoryPart.Version));
			}

			Logger.Write("SoftphoneIntegrationParts:");
			foreach (SoftphoneIntegrationPartInterface.ISoftphoneIntegrationPart softphoneIntegrationPart in SoftphoneIntegrationParts)
			{
				Logger.Write(string.Format("{0}, {1}, {2}", softphoneIntegrationPart.Id, softphoneIntegrationPart.Version, softphoneIntegrationPart.Name));
			}
		}

		private void LoadMEFParts()
		{
			// CodeBase is a file URI, and Uri.LocalPath turns it into a plain path before the
			// directory name is taken.
			string path = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
			if(path == null)
			{
				return;
			}
			// Only top-level subdirectories are returned, and each DirectoryCatalog scans only its
			// own directory, so nested folders are not searched.
			string[] directories = Directory.GetDirectories(path, "*");

			var catalog = new AggregateCatalog();

			foreach (string directory in directories)
			{
				catalog.Catalogs.Add(new DirectoryCatalog(directory, PLUGIN_FILENAME_FILTER));
			}
			
			var container = new CompositionContainer(catalog);

			// ComposeParts fills the imports on this instance once, and the container is not kept
			// after this method returns.
			container.ComposeParts(this);
		}
	}
}
