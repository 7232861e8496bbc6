using LiteDB;

namespace ALMERIXData.Service;

/// <summary>
/// Keeps T in a LiteDB collection of its own name. The database file is opened for each call, so
/// several services (and DataMocker) can share it.
/// </summary>
public class EntityService<T> : IEntityService<T> where T : class
{
    private readonly string connectionString;

    public EntityService(string connectionString)
    {
        this.connectionString = connectionString;
    }

    public IEnumerable<T> FindAll()
    {
        using var db = new LiteDatabase(this.connectionString);
        return db.GetCollection<T>(typeof(T).Name).FindAll().ToList();
    }

    public int Insert(T entity)
    {
        using var db = new LiteDatabase(this.connectionString);
        return db.GetCollection<T>(typeof(T).Name).Insert(entity).AsInt32;
    }

    public bool Update(T entity)
    {
        using var db = new LiteDatabase(this.connectionString);
        return db.GetCollection<T>(typeof(T).Name).Update(entity);
    }

    public bool Delete(int id)
    {
        using var db = new LiteDatabase(this.connectionString);
        return db.GetCollection<T>(typeof(T).Name).Delete(id);
    }
}
