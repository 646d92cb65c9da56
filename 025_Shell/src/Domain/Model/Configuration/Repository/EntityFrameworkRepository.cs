/*
 * Entity Framework context that exposes the cached-device and general-setting tables through the
 * connection string named DefaultConnection.
 */
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
	[ExcludeFromCodeCoverage]
	public class EntityFrameworkRepository : DbContext
	{
		public DbSet<CachedDevice> CachedDevices { get; set; }
		public DbSet<GeneralSetting> GeneralSettings { get; set; }

		public EntityFrameworkRepository() : base("DefaultConnection") { }
	}
}
