/*
 * Checks the data layer against a real database file. Users and servers are inserted, read back,
 * changed and deleted through EntityService. DataMocker's mock server is written into a chosen
 * database. The AutoMapper profiles are mapped both ways between entities, models and a
 * RegisteredUser. xUnit builds a new instance of the class for each test, so every test gets its
 * own temporary database file, named by a fresh GUID and deleted in Dispose.
 */
using ALMERIXData.Entities.Models;
using ALMERIXData.Service;
using AutoMapper;
using BrinoRia.Enums;
using BrinoRia.Interfaces;
using ExchangeOnlineUtilityWPFGUI.Models;
using ExchangeOnlineUtilityWPFGUI.Profiles;
using Xunit;

namespace ExchangeOnlineUtility.Tests;

public class DataLayerTests : IDisposable
{
    /// <summary>
    /// A new GUID file per instance keeps tests from seeing each other's rows. Dispose removes the
    /// file afterwards.
    /// </summary>
    private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    private string connectionString => "Filename=" + this.file;

    /// <summary>
    /// The mapper is built from the same two profiles, UserProfile and ServerProfile, that the last
    /// test checks.
    /// </summary>
    private readonly IMapper mapper = new MapperConfiguration(cfg =>
    {
        cfg.AddProfile<UserProfile>();
        cfg.AddProfile<ServerProfile>();
    }).CreateMapper();

    public void Dispose() => File.Delete(this.file);

    [Fact]
    public void UsersAndServersGoInComeBackChangeAndGo()
    {
        IEntityService<User> users = new EntityService<User>(this.connectionString);
        // Insert returns the new entity's id, which the later Single lookups and Delete use. The
        // second user is kept so the Delete check can show that only the first one went.
        int id = users.Insert(new User { EmailAddress = "a@contoso.test", FirstName = "A", LastName = "B", PINHash = "H" });
        users.Insert(new User { EmailAddress = "c@contoso.test" });
        User stored = users.FindAll().Single(u => u.Id == id);
        Assert.Equal(("a@contoso.test", "A", "B", "H"), (stored.EmailAddress, stored.FirstName, stored.LastName, stored.PINHash));
        stored.LastName = "C";
        Assert.True(users.Update(stored));
        Assert.Equal("C", users.FindAll().Single(u => u.Id == id).LastName);
        Assert.True(users.Delete(id));
        // After deleting the first user, exactly one row must be left, and it must be the second
        // user.
        Assert.Equal("c@contoso.test", Assert.Single(users.FindAll()).EmailAddress);

        IEntityService<Server> servers = new EntityService<Server>(this.connectionString);
        servers.Insert(new Server { IPV4Address = "127.0.0.1", PopPortNumber = 110, SMTP_SSL_TLS = MailServerSecurityMode.STARTTLS });
        Server server = Assert.Single(servers.FindAll());
        // SmtpPortNumber was never set and comes back as null, so storing does not turn an unset
        // port into 0.
        Assert.Equal((110, (int?)null, MailServerSecurityMode.STARTTLS), (server.PopPortNumber, server.SmtpPortNumber, server.SMTP_SSL_TLS));
    }

    [Fact]
    public void InsertMocksLeavesOneServerInTheSameDatabase()
    {
        // DataMocker is static, so its connection string must point at this test's file before
        // InsertMocks runs, or the mock would go elsewhere.
        DataMocker.ConnectionString = this.connectionString;
        DataMocker.InsertMocks(typeof(Server));
        Server server = Assert.Single(new EntityService<Server>(this.connectionString).FindAll());
        Assert.Equal(("127.0.0.1", 995, 587, MailServerSecurityMode.SSL, MailServerSecurityMode.SSL),
            (server.IPV4Address, server.PopPortNumber, server.SmtpPortNumber, server.POP_SSL_TLS, server.SMTP_SSL_TLS));
    }

    [Fact]
    public void ProfilesMapAsTheWindowRelies()
    {
        var registered = new RegisteredUser { registrationStatus = true, email = "a@contoso.test", firstName = "A", lastName = "B", PIN = "PIN", hashPIN = "HASH" };
        // RegisteredUser's lower-case members land on the model: email, firstName and lastName by
        // name, PIN on PIN and hashPIN on PINHash.
        UserModel model = this.mapper.Map<UserModel>(registered);
        Assert.Equal(("a@contoso.test", "A", "B", "PIN", "HASH"), (model.EmailAddress, model.FirstName, model.LastName, model.PIN, model.PINHash));
        model.Id = 7;
        User user = this.mapper.Map<User>(model);
        // The model's Id of 7 is not carried to the entity, which keeps Id 0. EmailAddress and
        // PINHash are copied.
        Assert.Equal((0, "a@contoso.test", "HASH"), (user.Id, user.EmailAddress, user.PINHash));

        user.Id = 3;
        UserModel read = this.mapper.Map<UserModel>(user);
        // Mapping an entity back to a model copies Id 3, gives an empty string rather than null
        // for PIN, and leaves IsSelected false.
        Assert.Equal((3, "", false), (read.Id, read.PIN, read.IsSelected));

        var server = new Server { Id = 2, IPV4Address = "127.0.0.1", PopPortNumber = 995, POP_SSL_TLS = MailServerSecurityMode.SSL, CertificatePassword = "cA==" };
        // A round trip Server to ServerModel and back keeps the Id, address, POP port, POP
        // security mode and the certificate password string unchanged.
        Server back = this.mapper.Map<Server>(this.mapper.Map<ServerModel>(server));
        Assert.Equal((2, "127.0.0.1", (int?)995, MailServerSecurityMode.SSL, "cA=="), (back.Id, back.IPV4Address, back.PopPortNumber, back.POP_SSL_TLS, back.CertificatePassword));
    }
}
