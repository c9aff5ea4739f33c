using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuaviRia.Core;
using QuaviRia.Core.Models;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Application = System.Windows.Application;

namespace QuaviRia.App.ViewModels
{
    public sealed partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>
        /// The source generator turns each annotated private field into a public property that
        /// raises PropertyChanged only when the new value differs from the old one. Bindings must
        /// target the generated property, because setting the field directly raises nothing.
        /// </summary>
        [ObservableProperty]
        private PresenceSnapshot presenceSnapshot;

        [ObservableProperty]
        private string statusHeadline;

        [ObservableProperty]
        private string patchApplyStatus;

        /// <summary>
        /// This is a percentage, so a progress bar bound to it expects a maximum of 100.
        /// </summary>
        [ObservableProperty]
        private double patchProgressPercent;

        [ObservableProperty]
        private string clientWorkDetail;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private bool isCheckingClientIntegrity;

        /// <summary>
        /// The Input fields hold text the user has typed or edited. Nothing shown here checks that
        /// they are valid addresses.
        /// </summary>
        [ObservableProperty]
        private string websiteBaseUrlInput;

        [ObservableProperty]
        private string backendBaseUrlInput;

        [ObservableProperty]
        private string discordApplicationIdInput;

        [ObservableProperty]
        private string jsonManifestUrlInput;

        [ObservableProperty]
        private string jsonVersionUrlInput;

        [ObservableProperty]
        private string launcherUpdateManifestUrlInput;

        [ObservableProperty]
        private bool useStaticBackground;

        [ObservableProperty]
        private double uiSoundVolumePercent;

        [ObservableProperty]
        private bool uiMusicEnabled;

        [ObservableProperty]
        private bool createDesktopShortcut;

        [ObservableProperty]
        private double uiMusicVolumePercent;

        [ObservableProperty]
        private string selectedServerProfileCode;

        [ObservableProperty]
        private string selectedClientLocaleCode;

        [ObservableProperty]
        private string selectedPvpEventsTab;

        [ObservableProperty]
        private string pvpSearchText;

        [ObservableProperty]
        private bool isPvpEventsLoading;

        [ObservableProperty]
        private bool isPvpRewardInfoVisible;

        [ObservableProperty]
        private string pvpEventsStatusText;

        [ObservableProperty]
        private ClassicAccountSummary accountSummary;

        /// <summary>
        /// The animated balances hold the values currently on screen as they move toward the real
        /// amounts in AccountSummary. They are double so that in-between values can be shown.
        /// </summary>
        [ObservableProperty]
        private double animatedBloodLumenBalance;

        [ObservableProperty]
        private double animatedLumenBalance;

        [ObservableProperty]
        private double animatedGoldBalance;

        [ObservableProperty]
        private double animatedPvpTokensBalance;

        [ObservableProperty]
        private string bloodLumenBalanceAnimationState;

        [ObservableProperty]
        private string lumenBalanceAnimationState;

        [ObservableProperty]
        private string goldBalanceAnimationState;
    }
}
