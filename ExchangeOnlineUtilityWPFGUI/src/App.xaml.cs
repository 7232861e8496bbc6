/*
 * Starts the desktop program. It reads appsettings.json from the program folder and gives
 * DataMocker and both entity services the same LiteDB connection string. It registers the option
 * sections, mail server, user authenticator, mapper and dialog view models in one service
 * provider. UsersListViewModel is then built and handed to a new MainWindow as its data context.
 * RefreshCurrentCulture reads AppSettings.Culture from that provider and applies it to the
 * resource strings and both thread cultures.
 */
using AutoMapper;

using ExchangeOnlineUtilityWPFGUI.Profiles;
using ExchangeOnlineUtilityWPFGUI.Resources;
using ExchangeOnlineUtilityWPFGUI.Settings;
using ExchangeOnlineUtilityWPFGUI.ViewModels;

using BrinoRia;
using BrinoRia.Interfaces;

using ALMERIXData.Entities.Models;
using ALMERIXData.Service;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using System.Globalization;
using System.Windows;

namespace ExchangeOnlineUtilityWPFGUI;

public partial class App : Application
{
    public new static App Current => (App)Application.Current;

    public IServiceProvider ServiceProvider { get; private set; }

    /// <summary>
    /// Strings and the UI thread follow AppSettings.Culture.
    /// </summary>
    public void RefreshCurrentCulture()
    {
        // Before the provider is built, or with no Culture setting, the chain yields null or an
        // empty string, and the current cultures stay as they are.
        var culture = this.ServiceProvider?.GetService<IOptions<AppSettings>>()?.Value.Culture;
        if (string.IsNullOrEmpty(culture)) return;
        Strings.Culture = CultureInfo.GetCultureInfo(culture);
        CultureInfo.CurrentCulture = Strings.Culture;
        CultureInfo.CurrentUICulture = Strings.Culture;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .Build();
        // The raw string is read here as well as registered below, because DataMocker and the two
        // entity services take a plain string rather than IOptions.
        var connectionString = configuration.GetSection(nameof(ConnectionStrings)).Get<ConnectionStrings>().LocalDataBase;
        DataMocker.ConnectionString = connectionString;

        var services = new ServiceCollection();
        services.Configure<AppSettings>(configuration.GetSection(nameof(AppSettings)));
        services.Configure<ConnectionStrings>(configuration.GetSection(nameof(ConnectionStrings)));
        services.Configure<SnmpSettings>(configuration.GetSection(nameof(SnmpSettings)));
        // One mail server for the program's lifetime, so Stop reaches the server Start started.
        services.AddSingleton<IMailServer, MailServer>();
        services.AddSingleton<IUserAuthenticator, UserAuthenticator>();
        // These are registered as instances, not types, because the only constructor takes a
        // string that the container could not supply.
        services.AddSingleton<IEntityService<User>>(new EntityService<User>(connectionString));
        services.AddSingleton<IEntityService<Server>>(new EntityService<Server>(connectionString));
        services.AddSingleton<IMapper>(new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<UserProfile>();
            cfg.AddProfile<ServerProfile>();
        }).CreateMapper());
        // Transient, so each resolve gives a fresh view model and no edits from an earlier dialog
        // carry over.
        services.AddTransient<AddServerViewModel>();
        services.AddTransient<AddUserViewModel>();
        services.AddTransient<ConfirmDeleteViewModel>();
        services.AddTransient<PopupDialogViewModel>();
        // The view models read the provider in their constructors, so it is set first.
        this.ServiceProvider = services.BuildServiceProvider();

        // The view models refresh the culture, so the window's strings are read after them.
        var usersList = new UsersListViewModel();
        new MainWindow { DataContext = usersList }.Show();
    }
}
