namespace Shell.Technical_Services.DataAccess
{
    /// <summary> 
    /// basic repository interface used by business logic
    /// </summary>
    public interface IRepository<T>
    {
        T[] GetAll();
        void Add(T entity);
        void Delete(T entity);
        void Update(T entity);
    }
}
