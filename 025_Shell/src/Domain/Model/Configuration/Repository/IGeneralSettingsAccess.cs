/*
 * Repository of named general settings: GetGeneralSetting looks one up by name, and the other
 * methods follow IRepository's shape without implementing it.
 */
namespace Shell.Domain.Model.Configuration.Repository
{
    public interface IGeneralSettingsAccess
    {
        GeneralSetting[] GetAll();
        void Add(GeneralSetting setting);
        void Delete(GeneralSetting setting);
        void Update(GeneralSetting setting);
        GeneralSetting GetGeneralSetting(string name);
    }
}
