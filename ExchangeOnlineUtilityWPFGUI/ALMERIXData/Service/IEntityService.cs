/*
 * Storage operations for one entity type: list all, insert returning an int id, update, and delete
 * by id.
 */
namespace ALMERIXData.Service;

public interface IEntityService<T> where T : class
{
    IEnumerable<T> FindAll();
    int Insert(T entity);
    bool Update(T entity);
    bool Delete(int id);
}
