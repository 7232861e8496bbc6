/*
 * Backs the server details view: it loads the first stored mail server record, starts and stops a
 * mail server with that record's addresses, ports and certificate, and opens a dialog to edit and
 * save the record. The constructor resolves services from App.Current.ServiceProvider, configures
 * SnmpClient and calls RefreshServer; when no record exists, RefreshServer stores a default one
 * for this host. Server and ServerRunning drive whether the start and stop commands are enabled.
 * Errors are logged and shown in the status string, and most also in a popup.
 */
using AutoMapper;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ExchangeOnlineUtilityWPFGUI.Converters;
using ExchangeOnlineUtilityWPFGUI.Models;
using ExchangeOnlineUtilityWPFGUI.Resources;
using ExchangeOnlineUtilityWPFGUI.Settings;
using ExchangeOnlineUtilityWPFGUI.Views;

using BrinoRia;
using BrinoRia.Enums;
using BrinoRia.Interfaces;

using ALMERIXData.Entities.Models;
using ALMERIXData.Service;

using MaterialDesignThemes.Wpf;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

using System.Net;
using System.Net.Sockets;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;
public partial class ServerDetailsViewModel : BaseViewModel
{
    #region Members
    /// <summary>
    /// Localized labels, each assigned once in the constructor from Strings.
    /// </summary>
    [ObservableProperty] private string serverDetailView_GroupBox_Pop3Server_Header;
    [ObservableProperty] private string serverDetailView_Buttons_Settings_Content;
    [ObservableProperty] private string serverDetailView_Buttons_Start_Content;
    [ObservableProperty] private string serverDetailView_Buttons_Stop_Content;
    /// <summary>
    /// Resolved with GetService and an as-cast, so this is null when no IMailServer is registered;
    /// the constructor then clears the status string.
    /// </summary>
    private readonly IMailServer mailServer;
    /// <summary>
    /// When null, RefreshServer returns at once and Server stays unset.
    /// </summary>
    private readonly IEntityService<Server> serverService;
    private readonly IMapper mapper;
    /// <summary>
    /// Setting Server makes RunServerCommand re-check CanRunServer.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunServerCommand))]
    private ServerModel server;
    /// <summary>
    /// Set from mailServer.IsRunning() after each start or stop, not from the requested action, and
    /// re-checks both commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunServerCommand))]
    [NotifyCanExecuteChangedFor(nameof(StopServerCommand))]
    private bool serverRunning;
    [ObservableProperty] private string _serverStatusString = Strings.ServerStatus_Iddle;
    #endregion Members

    #region Commands

    /// <summary>
    /// Only a dialog result that is the bool true counts as save; false, null or any other result
    /// leaves Server and the store untouched.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanServerSettings))]
    public async Task ServerSettings()
    {
        App.Current.RefreshCurrentCulture();
        try
        {
            var addServerView = App.Current.ServiceProvider?.GetRequiredService<AddServerViewModel>();
            // The dialog edits a model based on the current Server; after a save its ModelInstance
            // is cast back and replaces Server.
            addServerView.SetModelInstance(this.Server);
            var restart = false;
            var result = await DialogHost.Show(addServerView, "ServerSettingsDialogManager") is bool save && save;
            if (result)
            {
                this.Server = (ServerModel)addServerView.ModelInstance;
                await this.Save();
                // Decided after saving: a running server is stopped and started again so new ports
                // or certificate take effect; otherwise Server is only reloaded from the store.
                restart = this.CanStopServer();

                // Server is not running, update only
                if (!restart)
                    this.RefreshServer();
                else
                {
                    // Restart server
                    this.RestartServer();
                }
            }
        }
        catch (Exception e)
        {
            // This path puts both message and stack trace in the status, unlike RunServer which
            // shows the message only.
            this.Logger.LogException(e);
            this.ServerStatusString = $"{e.Message}. {e.StackTrace}";
        }
    }

    /// <summary>
    /// Always true, so the settings command is always enabled.
    /// </summary>
    public bool CanServerSettings() => true;

    /// <summary>
    /// Maps Server, or a fresh ServerModel when it is null, to an entity. The Id decides insert or
    /// update.
    /// </summary>
    public async Task Save()
    {
        var server = this.Server ?? new ServerModel();
        var toSave = mapper.Map<Server>(server);

        // A record not yet stored (Id 0) is inserted and tied to this machine's host name.
        // Otherwise the existing record is updated.
        if (toSave.Id == 0) // No server exists yet
        {
            toSave.HostName = Dns.GetHostName(); // Configure server to this machine only
            serverService?.Insert(toSave);
        }
        else // Update server
            serverService.Update(toSave);

        // The work is synchronous; returning a completed task only keeps the awaitable signature.
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanRunServer))]
    public async Task RunServer()
    {
        App.Current.RefreshCurrentCulture();
        try
        {
            // Reloading first means the server starts with the stored values, not with unsaved
            // edits to Server.
            this.RefreshServer();
            // The int casts need both port values to be set, and the certificate password is
            // decoded before it is passed on.
            mailServer.Configure(this.Server.IPV4Address, (int)this.Server.PopPortNumber, (int)this.Server.SmtpPortNumber,
                this.Server.POP_SSL_TLS, this.Server.SMTP_SSL_TLS,
                this.Server.CertificatePath, EncodeDecodeHelper.DecodeString(this.Server.CertificatePassword));
            var result = mailServer.StartServer();
            if (result == ServerResult.Success)
                this.ServerStatusString = Strings.ServerStatus_Running;
            else
            {
                // Any result other than Success sets the Error status and picks a localized
                // message: five known results have their own text, and all others get the generic
                // one.
                this.ServerStatusString = Strings.ServerStatus_Error;
                var message = string.Empty;
                switch (result)
                {
                    case ServerResult.POP3PortInUse:
                        message = Strings.ServerStatus_Error_Setting_POP3_Port_In_Use;
                        break;
                    case ServerResult.SMTPPortInUse:
                        message = Strings.ServerStatus_Error_Setting_SMTP_Port_In_Use;
                        break;
                    case ServerResult.WrongAddress:
                        message = Strings.ServerStatus_Error_Setting_Hostname_Address;
                        break;
                    case ServerResult.NotConfigured:
                        message = Strings.ServerStatus_Error_Setting_Ports_Unconfigured;
                        break;
                    case ServerResult.TLSCertificate:
                        message = Strings.ServerStatus_Error_Setting_TLS_Certificate;
                        break;
                    default:
                        message = Strings.ServerStatus_Error_Other;
                        break;
                }

                var popup = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
                popup.SetDialog(DialogType.Error, message);
                // Not awaited, so the method goes on to read the running state while the popup is
                // still open.
                DialogHost.Show(popup, this.DialogIdentifier);
            }

            // After a failed start this stays false, so the start command stays enabled and the
            // stop command stays disabled.
            this.ServerRunning = mailServer.IsRunning();
        }
        catch (Exception e)
        {
            this.Logger.LogException(e);
            this.ServerStatusString = e.Message;
            var popup = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            popup.SetDialog(DialogType.Error, e.Message);
            DialogHost.Show(popup, this.DialogIdentifier);
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Needs a loaded Server and a stopped mail server.
    /// </summary>
    public bool CanRunServer()
    {
        return !this.ServerRunning && this.Server != null;
    }

    [RelayCommand(CanExecute = nameof(CanStopServer))]
    public async Task StopServer()
    {
        // The status becomes Stopped before the running state is read back from the mail server.
        App.Current.RefreshCurrentCulture();
        this.mailServer.StopServer();
        this.ServerStatusString = Strings.ServerStatus_Stopped;
        this.ServerRunning = mailServer.IsRunning();
        await Task.CompletedTask;
    }

    public bool CanStopServer() => this.ServerRunning;

    #endregion Commands

    #region Methods

    /// <summary>
    /// The order matters: services must be resolved before RefreshServer, which uses serverService
    /// and mapper.
    /// </summary>
    public ServerDetailsViewModel()
    {
        App.Current.RefreshCurrentCulture();
        this.ServerDetailView_GroupBox_Pop3Server_Header = Strings.ServerDetailView_GroupBox_Pop3Server_Header;
        this.ServerDetailView_Buttons_Settings_Content = Strings.ServerDetailView_Buttons_Settings_Content;
        this.ServerDetailView_Buttons_Start_Content = Strings.ServerDetailView_Buttons_Start_Content;
        this.ServerDetailView_Buttons_Stop_Content = Strings.ServerDetailView_Buttons_Stop_Content;
        this.mailServer = App.Current.ServiceProvider?.GetService(typeof(IMailServer)) as IMailServer;
        this.ServerStatusString = this.mailServer == null ? string.Empty : this.ServerStatusString;
        this.serverService = App.Current.ServiceProvider?.GetService(typeof(IEntityService<Server>)) as IEntityService<Server>;
        this.mapper = App.Current.ServiceProvider?.GetService(typeof(IMapper)) as IMapper;
        var snmpOptions = (App.Current.ServiceProvider?.GetService(typeof(IOptions<SnmpSettings>)) as IOptions<SnmpSettings>).Value;
        // SnmpClient is configured each time this view model is constructed, and the possibly null
        // option values are passed through as they are.
        SnmpClient.Configure(snmpOptions.Version, snmpOptions.Community, snmpOptions.Port, snmpOptions.Timeout);
        this.RefreshServer();
    }

    /// <summary>
    /// When the store has no record, it inserts a default one and calls itself again to read it
    /// back. When the insert throws, the catch logs the error and shows a popup.
    /// </summary>
    private void RefreshServer()
    {
        if (this.serverService == null) return;
        try
        {
            // Only the first mapped record is used; with two stored records, the one FindAll
            // returns first wins.
            this.Server = this.mapper.Map<List<ServerModel>>(this.serverService.FindAll().ToList()).ToObservableCollection().FirstOrDefault();
            if (this.Server == null)
            {
                this.InitializeServerSettings();// Initialize server with this machine's host name
                // Reading the inserted record back gives Server its stored Id, so a later Save
                // updates it instead of inserting a second record.
                this.RefreshServer();
            }
        }
        catch (Exception e)
        {
            this.Logger.LogException(e);
            var popup = App.Current.ServiceProvider?.GetRequiredService<PopupDialogViewModel>();
            popup.SetDialog(DialogType.Error, e.Message);
            DialogHost.Show(popup, this.DialogIdentifier);
        }
    }

    /// <summary>
    /// Default record: POP3 on port 995 and SMTP on port 587, both using SSL, with no certificate.
    /// </summary>
    private void InitializeServerSettings()
    {
        try
        {
            // This picks the IPv4 address with the largest Address value. With no IPv4 address,
            // ToString on null throws and the catch below reports it.
            var hostAddress = Dns.GetHostEntry(Dns.GetHostName()).AddressList?.Where(i => i.AddressFamily == AddressFamily.InterNetwork).OrderByDescending(x => x.Address).FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork).ToString();
            // Raised for an empty address string so that it goes through the same catch and
            // rethrow path.
            if (string.IsNullOrEmpty(hostAddress)) throw new ArgumentNullException();
            this.serverService?.Insert(new Server()
            {
                HostName = Dns.GetHostName(), // Configure server to this machine only
                IPV4Address = hostAddress,
                PopPortNumber = 995,
                SmtpPortNumber = 587,
                POP_SSL_TLS = MailServerSecurityMode.SSL,
                SMTP_SSL_TLS = MailServerSecurityMode.SSL,
                CertificatePath = null,
                CertificatePassword = null
            });
        }
        catch (Exception e)
        {
            // Nothing is stored: the status shows the error, RefreshServer logs it, and Server
            // stays null until the settings dialog saves one.
            this.ServerStatusString = e.Message;
            throw;
        }
    }

    /// <summary>
    /// StopServer and RunServer only await completed tasks, so both have finished when their calls
    /// return. CanRunServer then sees the state after the stop.
    /// </summary>
    private void RestartServer()
    {
        this.StopServer();
        if (this.CanRunServer()) this.RunServer();
    }

    #endregion Methods
}
