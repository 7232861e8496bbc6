/*
 * Backs the server settings dialog. SetModelInstance copies a ServerModel, or a blank one, into
 * editable fields, with the ports as text and the certificate password decoded. Save requires both
 * ports to parse as integers and, when a certificate path is set, the file to open with that
 * password. A failed check sets ErrorMessage and returns early. On success the new model keeps Id
 * and HostName from the old one and takes everything else from the fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using ExchangeOnlineUtilityWPFGUI.Models;
using ExchangeOnlineUtilityWPFGUI.Resources;

using BrinoRia.Enums;

using MaterialDesignThemes.Wpf;

using Microsoft.Win32;

using System.Security.Cryptography.X509Certificates;

namespace ExchangeOnlineUtilityWPFGUI.ViewModels;

/// <summary>
/// Edits a copy of the server settings; ModelInstance is replaced by the edited copy only when
/// Save succeeds, and the dialog then closes with true.
/// </summary>
public partial class AddServerViewModel : BaseViewModel
{
    private const string ServerSettingsDialogIdentifier = "ServerSettingsDialogManager";

    [ObservableProperty] private string iPV4Address;
    [ObservableProperty] private string popPortNumber;
    [ObservableProperty] private string smtpPortNumber;
    [ObservableProperty] private MailServerSecurityMode popMode;
    [ObservableProperty] private MailServerSecurityMode smtpMode;
    [ObservableProperty] private string certificatePath;
    [ObservableProperty] private string certificatePassword;
    [ObservableProperty] private string errorMessage;

    public override void SetModelInstance(BaseModel model)
    {
        base.SetModelInstance(model);
        // ModelInstance still holds the given model, even when it is null; only the fields fall
        // back to a blank ServerModel.
        var server = model as ServerModel ?? new ServerModel();
        this.IPV4Address = server.IPV4Address;
        // A null port shows as an empty box, not as 0.
        this.PopPortNumber = server.PopPortNumber?.ToString();
        this.SmtpPortNumber = server.SmtpPortNumber?.ToString();
        this.PopMode = server.POP_SSL_TLS;
        this.SmtpMode = server.SMTP_SSL_TLS;
        this.CertificatePath = server.CertificatePath;
        // The password is stored encoded; the dialog edits it in clear.
        this.CertificatePassword = EncodeDecodeHelper.DecodeString(server.CertificatePassword);
    }

    [RelayCommand]
    public void BrowseCertificate()
    {
        var dialog = new OpenFileDialog { Filter = "PFX (*.pfx;*.p12)|*.pfx;*.p12|*.*|*.*" };
        if (dialog.ShowDialog() == true)
            this.CertificatePath = dialog.FileName;
    }

    [RelayCommand]
    public void Save()
    {
        // Short-circuit: if the POP port fails to parse, the SMTP port is not parsed at all, and
        // either failure shows the same message. For example, "995" passes, while "995a" or an
        // empty box fails.
        if (!int.TryParse(this.PopPortNumber, out var popPort) || !int.TryParse(this.SmtpPortNumber, out var smtpPort))
        {
            this.ErrorMessage = Strings.PortIsNotRightFormat;
            return;
        }

        if (!string.IsNullOrEmpty(this.CertificatePath))
        {
            try
            {
                // Opening the certificate proves the file and the password fit together.
                using var certificate = new X509Certificate2(this.CertificatePath, this.CertificatePassword);
            }
            catch (Exception e)
            {
                // Any exception here, including one for a missing file, is logged and then shown
                // as the wrong-password message.
                this.Logger.LogException(e);
                this.ErrorMessage = Strings.CertificatePassword_Error_Incorrect_Password;
                return;
            }
        }

        // Read before ModelInstance is replaced. For a new server this is null, so Id becomes 0
        // and HostName null.
        var server = this.ModelInstance as ServerModel;
        // An empty path is stored as null. The password is encoded again: an empty password gives
        // an empty string, and null stays null.
        this.ModelInstance = new ServerModel
        {
            Id = server?.Id ?? 0,
            HostName = server?.HostName,
            IPV4Address = this.IPV4Address,
            PopPortNumber = popPort,
            SmtpPortNumber = smtpPort,
            POP_SSL_TLS = this.PopMode,
            SMTP_SSL_TLS = this.SmtpMode,
            CertificatePath = string.IsNullOrEmpty(this.CertificatePath) ? null : this.CertificatePath,
            CertificatePassword = EncodeDecodeHelper.EncodeString(this.CertificatePassword)
        };
        DialogHost.Close(ServerSettingsDialogIdentifier, true);
    }
}
