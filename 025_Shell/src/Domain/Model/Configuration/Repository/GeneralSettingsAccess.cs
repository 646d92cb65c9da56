/*
 * Reads and writes general settings through an Entity Framework repository, logging each call and
 * treating a setting's Name as its key. Add, Delete and Update each load every stored setting
 * first and check the argument against that list before writing, so unmatched calls return without
 * a change or an error.
 */
using System.Linq;

namespace Shell.Domain.Model.Configuration.Repository
{
    using System.Diagnostics.CodeAnalysis;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Technical_Services.DataAccess;

    [ExcludeFromCodeCoverage]
    public class GeneralSettingsAccess : IGeneralSettingsAccess, IRepository<GeneralSetting>
    {
        /// <summary>
        /// Created once in the constructor, so each instance of this class works through its own
        /// repository.
        /// </summary>
        private EntityFrameworkRepository<GeneralSetting, EntityFrameworkRepository> efRepository;

        public GeneralSettingsAccess()
        {
            this.efRepository = new EntityFrameworkRepository<GeneralSetting, EntityFrameworkRepository>();
        }

        public GeneralSetting[] GetAll()
        {
            Logger.Write("GetAll general settings");
            return this.efRepository.GetAll().ToArray();
        }

        public void Add(GeneralSetting setting)
        {
            Logger.Write(string.Format("Add general setting {0}", setting.Name));
            var cachedSettings = this.GetAll();
            // A setting whose name already exists is silently ignored rather than replacing it.
            if (cachedSettings.Any(cachedSetting => cachedSetting.Name == setting.Name))
            {
                return;
            }
            this.efRepository.Add(setting);
        }

        public void Delete(GeneralSetting setting)
        {
            Logger.Write(string.Format("Delete general setting {0}", setting.Name));
            var cachedSettings = this.GetAll();
            // The matched stored instance is deleted, not the argument, so the caller's object
            // need only carry the same name.
            var cachedSetting = cachedSettings.FirstOrDefault(s => s.Name == setting.Name);
            if (cachedSetting != null)
            {
                this.efRepository.Delete(cachedSetting);
            }
        }

        public void Update(GeneralSetting setting)
        {
            Logger.Write(string.Format("Update general setting {0}", setting.Name));
            var cachedSettings = this.GetAll();
            // Unlike Add and Delete, this uses GeneralSetting's equality rather than a name
            // comparison.
            var isInCache = cachedSettings.Contains(setting);
            if (!isInCache)
            {
                return;
            }
            this.efRepository.Update(setting);
        }

        public GeneralSetting GetGeneralSetting(string name)
        {
            Logger.Write(string.Format("GetGeneralSetting get {0}", name));
            // Returns null when no setting has this name.
            return this.efRepository.GetAll().FirstOrDefault(s => s.Name == name);
        }
    }
}
