using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SAMPLauncher.Core;

namespace SAMPLauncher
{
    public partial class MainForm : Form
    {
        private string _currentPlayer;
        private string _sessionKey;
        private int _currentPower;

        private readonly Panel _sidebar;
        private readonly Panel _content;
        private readonly Button _navGame;
        private readonly Button _navPlayers;
        private readonly Button _navAdmin;
        private Button activeNavButton;
        private Panel _adminSideNav;
        private readonly System.Windows.Forms.Timer _securityPoll = new System.Windows.Forms.Timer { Interval = 10000 };
        private bool _securityPollBusy;

        private Label _gameStatus;
        private Button _btnLaunch;

        private string _playersMode = "all";
        private Label _playersTitle;
        private Label _playersSubtitle;
        private Button _tabAll;
        private Button _tabAdmins;
        private Button _tabFriends;
        private FlowLayoutPanel _playersList;

        public MainForm()
        {
            Text = "EM Launcher";
            ClientSize = new Size(910, 700);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            _sidebar = new Panel { Location = new Point(0, 0), Size = new Size(220, 700), BackColor = BgLower };
            _sidebar.Controls.Add(new Label { Text = "EM Launcher", ForeColor = Color.White, Font = new Font("Segoe UI", 14f, FontStyle.Bold), AutoSize = true, Location = new Point(18, 16) });
            _navGame = NavButton("▷  Game", 62);
            _navPlayers = NavButton("☺  Players", 104);
            _navAdmin = NavButton("⚙  Admin", 146);
            _navAdmin.Visible = false;
            _navGame.Click += (_, _) => { SetAdminSubMenuVisible(false); ShowGamePage(); };
            _navPlayers.Click += async (_, _) => { SetAdminSubMenuVisible(false); ShowPlayersPage("all"); await LoadPlayersAsync(); };
            // The badges are asked for first: the About page's Recent Activity reads the logs, which marks them read.
            _navAdmin.Click += async (_, _) => { SetAdminSubMenuVisible(true); await RefreshAdminHubBadgesAsync(); ShowAdminPage(); };
            _sidebar.Controls.AddRange(new Control[] { _navGame, _navPlayers, _navAdmin });

            _content = new Panel { Location = new Point(236, 24), Size = new Size(660, 640), BackColor = Color.Transparent };
            Controls.AddRange(new Control[] { _sidebar, _content });

            // The poll is how this launcher answers a scan an admin has requested for its player.
            _securityPoll.Tick += async (_, _) =>
            {
                if (_securityPollBusy) return;
                _securityPollBusy = true;
                try { await CheckAndUploadSecurityRequestAsync(); }
                finally { _securityPollBusy = false; }
            };
            FormClosed += (_, _) => _securityPoll.Stop();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (ShowLoginDialog() != DialogResult.OK)
                Close();
        }

        private Button NavButton(string text, int y)
        {
            Button b = new Button
            {
                Text = text,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(12, y),
                Size = new Size(196, 36),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        private void SelectNav(Button nav)
        {
            foreach (Button b in new[] { _navGame, _navPlayers, _navAdmin })
                b.BackColor = Color.Transparent;
            nav.BackColor = Blue;
            activeNavButton = nav;
        }

        /// <summary>
        /// The admin tools' side nav is built once, below the main nav, and only shown on admin pages.
        /// </summary>
        private void SetAdminSubMenuVisible(bool visible)
        {
            if (_adminSideNav == null)
            {
                if (!visible) return;
                _adminSideNav = BuildAdminSideNav();
                _adminSideNav.Location = new Point(15, 190);
                _sidebar.Controls.Add(_adminSideNav);
            }
            _adminSideNav.Visible = visible;
        }

        private DialogResult ShowLoginDialog()
        {
            using Form f = new Form();
            f.Text = "EM Launcher - Login";
            f.ClientSize = new Size(360, 230);
            f.StartPosition = FormStartPosition.CenterScreen;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.BackColor = Bg;

            Label nameLabel = new Label { Text = "Character name", ForeColor = Color.White, AutoSize = true, Location = new Point(20, 18) };
            TextBox name = new TextBox { Text = SAMP.GetPlayerName(), Location = new Point(20, 40), Size = new Size(320, 26), BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Label passLabel = new Label { Text = "Password", ForeColor = Color.White, AutoSize = true, Location = new Point(20, 76) };
            TextBox password = new TextBox { UseSystemPasswordChar = true, Location = new Point(20, 98), Size = new Size(320, 26), BackColor = Color.FromArgb(20, 22, 24), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Label status = new Label { ForeColor = Color.FromArgb(255, 110, 110), Location = new Point(20, 134), Size = new Size(320, 36) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(150, 180), Size = new Size(90, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(55, 57, 60), ForeColor = Color.White };
            Button login = BlueButton("Login", new Point(250, 180), new Size(90, 32));
            login.BackColor = Blue;

            // A refused login keeps the dialog open with the server's message, so the user can try again.
            login.Click += async (_, _) =>
            {
                login.Enabled = false;
                status.Text = "Logging in...";
                string error = await LoginAsync(name.Text.Trim(), password.Text);
                login.Enabled = true;
                status.Text = error ?? "";
                if (error == null) f.DialogResult = DialogResult.OK;
            };

            f.Controls.AddRange(new Control[] { nameLabel, name, passLabel, password, status, cancel, login });
            f.AcceptButton = login;
            f.CancelButton = cancel;
            return f.ShowDialog(this);
        }

        /// <summary>
        /// Returns null once logged in, otherwise the message to show. A successful login opens the
        /// Game page, shows the Admin nav to admins and starts answering scan requests.
        /// </summary>
        private async Task<string> LoginAsync(string name, string password)
        {
            if (name.Length == 0 || password.Length == 0)
                return "Enter your character name and password.";

            AuthResponse auth = await ServerAuth.LoginAsync(name, password);
            if (!auth.Success)
                return auth.Message ?? "Login failed.";

            _currentPlayer = string.IsNullOrWhiteSpace(auth.PlayerName) ? name : auth.PlayerName;
            _sessionKey = auth.SessionKey;
            _currentPower = auth.Power;
            _navAdmin.Visible = _currentPower > 0;
            _securityPoll.Start();
            ShowGamePage();
            return null;
        }

        private async void BtnLaunch_Click(object sender, EventArgs e)
        {
            if (SAMP.IsRunning())
            {
                _gameStatus.Text = "GTA San Andreas is already running.";
                return;
            }

            _btnLaunch.Enabled = false;
            _gameStatus.Text = "Starting the game...";

            // The runtime map is refreshed first, so the plugin sees the server's current vehicles.
            if (CustomVehicleAssets.GetQuickLocalStatus().Enabled)
                await CustomVehicleAssets.RefreshRuntimeMapAsync();

            var process = SAMP.LaunchProcess(LauncherEnvironment.GameServerHost, LauncherEnvironment.GameServerPort, _currentPlayer ?? SAMP.GetPlayerName());
            _gameStatus.Text = process != null
                ? $"Game started: connecting to {LauncherEnvironment.GameServerHost}:{LauncherEnvironment.GameServerPort}."
                : "Unable to start samp.exe. Check your GTA San Andreas folder.";
            _btnLaunch.Enabled = true;
        }

        /// <summary>
        /// Saves the chosen GTA folder and shows the outcome; the page is rebuilt when it was saved.
        /// </summary>
        private void ChooseGameFolder(string path)
        {
            var (saved, message, _) = SAMP.SetLauncherGamePath(path);
            MessageBox.Show(message, "GTA San Andreas Folder", MessageBoxButtons.OK, saved ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            if (saved) ShowGamePage();
        }

        /// <summary>
        /// Folder and custom-vehicle controls for the empty part of the Game page's play card.
        /// </summary>
        private void AddGameCardControls(Panel playCard)
        {
            Button chooseFolder = BlueButton("Choose GTA Folder", new Point(22, 326), new Size(150, 34));
            chooseFolder.Click += (_, _) =>
            {
                using FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select your GTA San Andreas folder (with gta_sa.exe and samp.exe)" };
                if (dialog.ShowDialog(this) == DialogResult.OK) ChooseGameFolder(dialog.SelectedPath);
            };
            Button resetFolder = BlueButton("Reset Folder", new Point(182, 326), new Size(110, 34));
            resetFolder.Click += (_, _) => { SAMP.ClearLauncherGamePath(); ShowGamePage(); };

            CustomVehicleLocalStatus status = CustomVehicleAssets.GetQuickLocalStatus();
            Label vehiclesTitle = Lbl("Custom Vehicles", new Point(22, 96), new Size(300, 22), 10.5f, FontStyle.Bold);
            Label vehiclesStatus = new Label { Text = status.Message, ForeColor = TextSub, Location = new Point(22, 122), Size = new Size(590, 40) };
            CheckBox enabled = new CheckBox { Text = "Enable custom vehicles", Checked = status.Enabled, ForeColor = Color.White, AutoSize = true, Location = new Point(22, 166) };
            Button download = BlueButton("Download / Update", new Point(22, 198), new Size(160, 32));
            Button openFolder = BlueButton("Open Folder", new Point(192, 198), new Size(110, 32));

            enabled.Click += (_, _) => vehiclesStatus.Text = CustomVehicleAssets.ApplyEnabledState(enabled.Checked).Message;
            download.Click += async (_, _) =>
            {
                download.Enabled = false;
                vehiclesStatus.Text = "Downloading custom vehicles...";
                CustomVehicleLocalStatus result = await CustomVehicleAssets.DownloadOrUpdateAsync();
                vehiclesStatus.Text = result.Message;
                enabled.Checked = result.Enabled;
                download.Enabled = true;
            };
            openFolder.Click += (_, _) =>
            {
                try { CustomVehicleAssets.OpenFolder(); }
                catch (Exception ex) { vehiclesStatus.Text = "Unable to open the folder: " + ex.Message; }
            };

            playCard.Controls.AddRange(new Control[] { chooseFolder, resetFolder, vehiclesTitle, vehiclesStatus, enabled, download, openFolder });
        }

        private async Task LoadPlayersAsync()
        {
            FlowLayoutPanel list = _playersList;
            var result = await ServerAuth.GetPlayersAsync(_currentPlayer ?? "", _sessionKey ?? "", _playersMode);

            // Another tab may have rebuilt the page while the request ran.
            if (list != _playersList || list.IsDisposed)
                return;

            list.Controls.Clear();
            if (!result.Success)
            {
                _playersSubtitle.Text = result.Message ?? "Unable to load players.";
                return;
            }

            _playersSubtitle.Text = result.Players.Count == 0 ? "No players to show." : _playersMode == "friends" ? $"{result.Players.Count} friend(s)" : $"{result.Players.Count} player(s) online";
            foreach (PlayerSearchItem p in result.Players)
            {
                Panel card = RoundedPanel(new Size(200, 58), Point.Empty, PanelBg);
                card.Margin = new Padding(0, 0, 10, 10);
                card.Controls.Add(Lbl(p.PlayerName, new Point(12, 8), new Size(180, 20), 9.5f, FontStyle.Bold));
                card.Controls.Add(new Label { Text = $"Level {p.Level}  •  ID {p.Id}", ForeColor = TextSub, Location = new Point(12, 31), Size = new Size(180, 18) });
                list.Controls.Add(card);
            }
        }
    }
}
