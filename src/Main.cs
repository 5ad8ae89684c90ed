/*
 * Drives the main window of the remote-assistance tool. It loads the window layout and images from
 * embedded resources, restores the saved server and display name, and connects the buttons to the
 * session workflow. Start builds at most one Session at a time and hooks up its callbacks; each
 * callback checks that its session is still the current one, so events from a session that has
 * ended are dropped. End is the single teardown path, reached from the buttons, the global hotkey,
 * a Windows lock or logoff, window closing and failed sends. UI work is routed to the dispatcher
 * thread through UI or Dispatcher.InvokeAsync.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;

namespace Prirofen.Support
{
    public sealed class Main
    {
        public readonly Window Window;
        private Session session;
        private Viewer viewer;
        private Window bar;
        private Window consent;
        /// <summary>
        /// Set while End runs so that the windows End closes, such as the bar's Closed handler or
        /// the viewer's UserEnd callback, do not start a second teardown. The last statement of End
        /// clears it again.
        /// </summary>
        private bool ending;
        /// <summary>
        /// Server address as normalized by Rules.Server at the last Start, so a copied invitation
        /// names the server actually used rather than whatever the Server box holds later.
        /// </summary>
        private string serverForInvite;
        private readonly string configPath;
        [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        public Main()
        {
            // The layout is parsed at runtime from an embedded XAML resource, so controls are
            // reached by name through Get instead of through generated fields.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prirofen.Main.xaml")) Window = (Window)XamlReader.Load(stream);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prirofen.logo.png"))
            {
                // OnLoad decodes the pixels before the using block disposes the stream, and Freeze
                // makes the bitmap immutable.
                BitmapImage logo = new BitmapImage(); logo.BeginInit(); logo.CacheOption = BitmapCacheOption.OnLoad; logo.StreamSource = stream; logo.EndInit(); logo.Freeze(); Get<Image>("Logo").Source = logo;
            }
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prirofen.icon.ico")) Window.Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // A portable.flag file beside the executable moves storage into a folder next to the
            // program; otherwise settings live under the user's local application data.
            string root = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.flag")) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dados") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Prirofen", "Suporte");
            configPath = Path.Combine(root, "settings.json");
            LoadSettings();
            Get<Button>("Create").Click += async (s, e) => await Start(true);
            Get<Button>("Connect").Click += async (s, e) => await Start(false);
            Get<Button>("End").Click += (s, e) => UserEnd();
            Get<Button>("SaveSettings").Click += (s, e) => SaveSettings();
            // The invitation is plain text: a fixed header line, then "label: value" lines for
            // server, ID and key. PasteInvite below parses exactly this shape.
            Get<Button>("CopyInvite").Click += (s, e) =>
            {
                // Clipboard.SetText throws ExternalException when the clipboard cannot be opened,
                // for example while another process holds it.
                try { Clipboard.SetText("SelveNia\nServidor: " + serverForInvite + "\nID: " + Get<TextBox>("OwnId").Text + "\nChave: " + Get<TextBox>("OwnKey").Text); SetStatus("Convite copiado. Envie apenas ao técnico de sua confiança."); }
                catch (ExternalException) { SetStatus("Não foi possível copiar. Tente novamente."); }
            };
            Get<Button>("PasteInvite").Click += (s, e) =>
            {
                try
                {
                    string text = Clipboard.GetText().Replace("\r\n", "\n");
                    // Text longer than 2048 characters, or text not starting with the header line,
                    // is rejected before parsing, which bounds the work done on arbitrary
                    // clipboard content.
                    if (text.Length > 2048 || !text.StartsWith("SelveNia\n")) throw new ArgumentException("Copie o convite completo do cliente.");
                    Dictionary<string, string> data = new Dictionary<string, string>();
                    // Each line is split at its first ": ". A line without it, or one starting
                    // with it, is ignored, and a repeated label keeps its last value. For example,
                    // "ID: 123 456" stores key "ID" with value "123 456".
                    foreach (string line in text.Split('\n'))
                    {
                        int separator = line.IndexOf(": ", StringComparison.Ordinal);
                        if (separator > 0) data[line.Substring(0, separator)] = line.Substring(separator + 2).Trim();
                    }
                    // A missing label makes the indexer throw. That exception, like any Rules
                    // validation failure, falls to the catch below. The text boxes are filled only
                    // after all three values pass, so a bad invitation leaves them unchanged.
                    string server = Rules.Server(data["Servidor"]).ToString();
                    string room = Rules.Room(data["ID"]);
                    byte[] secret = Rules.ParseKey(data["Chave"]);
                    Get<TextBox>("Server").Text = server;
                    Get<TextBox>("RemoteId").Text = room;
                    // The key shown is rebuilt by Rules.GroupKey from the parsed bytes, not copied
                    // as it was pasted.
                    Get<TextBox>("RemoteKey").Text = Rules.GroupKey(secret);
                }
                catch (Exception) { SetStatus("Convite inválido. Copie o convite completo gerado pelo SelveNia."); }
            };
            Get<Button>("ChatSend").Click += async (s, e) => await SendChat();
            // Marking Return as handled keeps the text box from processing the key itself.
            Get<TextBox>("ChatInput").KeyDown += async (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; await SendChat(); } };
            Get<Button>("Manual").Click += (s, e) =>
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Manual-SelveNia.pdf");
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
                catch (Exception) { SetStatus("Abra o manual na pasta do aplicativo."); }
            };
            Get<Button>("About").Click += (s, e) => MessageBox.Show(Window, "SelveNia 0.1.0 • Freeware\n\nGratuito para uso pessoal e comercial, sem mensalidade de licença. Atendimento assistido, tela principal, chat e controle autorizado.\n\nRequer servidor relay WSS próprio (incluído nos fontes), Windows 11 x64 e .NET Framework 4.8. Infraestrutura e serviços têm custos próprios.\n\nVersão inicial. Homologação em dois computadores Windows ainda necessária. Aplicativo sem assinatura Authenticode.\n\nLeia LEIA-ME-FREEWARE.txt e o manual.", "SelveNia", MessageBoxButton.OK, MessageBoxImage.Information);
            // The message hook and the hotkey both need the native window handle, which exists
            // only once SourceInitialized fires. If registration fails, the app keeps running and
            // points the user to the End button on the bar instead.
            Window.SourceInitialized += delegate
            {
                IntPtr hwnd = new WindowInteropHelper(Window).Handle;
                HwndSource.FromHwnd(hwnd).AddHook(Hook);
                if (!RegisterHotKey(hwnd, 0x307, 0x4006, 0x7b)) SetStatus("Atalho global indisponível. Use o botão Encerrar na barra do atendimento.");
            };
            // UI runs the handler on the dispatcher even if the event arrives on another thread.
            // Locking or logging off Windows ends any session.
            SystemEvents.SessionSwitch += delegate(object s, SessionSwitchEventArgs e)
            {
                if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionLogoff) UI(delegate { SetStatus("Sessão Windows bloqueada. O atendimento foi encerrado."); End(); });
            };
            Window.Closing += delegate { End(); };
            // Unregisters with the same id, 0x307, used at registration, while the handle is still
            // available.
            Window.Closed += delegate { UnregisterHotKey(new WindowInteropHelper(Window).Handle, 0x307); };
        }

        /// <summary>
        /// Returns null when no element has that name; a wrong T throws at the cast.
        /// </summary>
        private T Get<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        /// <summary>
        /// Reacts only to messages with code 0x0312 whose wParam equals the registration id 0x307.
        /// All other messages pass through untouched, because handled stays false for them.
        /// </summary>
        private IntPtr Hook(IntPtr hwnd, int msg, IntPtr w, IntPtr l, ref bool handled)
        {
            if (msg == 0x0312 && w.ToInt32() == 0x307) { UserEnd(); handled = true; }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Runs at once when already on the dispatcher thread, so the caller sees the effect
        /// immediately. From any other thread it queues the action and does not wait.
        /// </summary>
        private void UI(Action action) { if (Window.Dispatcher.CheckAccess()) action(); else Window.Dispatcher.BeginInvoke(action); }
        private void SetStatus(string text) { UI(() => Get<TextBlock>("Status").Text = text); }
        /// <summary>
        /// Field lengths are capped by Rules.Text, at 500 and 60 characters, and the values go
        /// through the same Rules checks used when saving. Any failure, including an unreadable
        /// file, stops loading at that point and shows a hint.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (!File.Exists(configPath)) return;
                var data = Rules.Json(File.ReadAllBytes(configPath));
                Get<TextBox>("Server").Text = Rules.Server(Rules.Text(data, "server", 500)).ToString();
                Get<TextBox>("DisplayName").Text = Rules.Name(Rules.Text(data, "name", 60));
            }
            catch (Exception) { SetStatus("Confira e salve novamente o servidor e seu nome."); }
        }
        /// <summary>
        /// Both fields are validated before anything touches the disk, so an invalid value writes
        /// nothing. ArgumentException messages from Rules are shown as they are; other failures get
        /// a generic hint about write permission. Only server and name are written.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                string server = Rules.Server(Get<TextBox>("Server").Text).ToString();
                string name = Rules.Name(Get<TextBox>("DisplayName").Text);
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                File.WriteAllBytes(configPath, Rules.JsonBytes(new { server, name }));
                SetStatus("Servidor e nome salvos. Chaves de sessão não são armazenadas.");
            }
            catch (Exception ex) { SetStatus(ex is ArgumentException ? ex.Message : "Não foi possível salvar. Confira a permissão de escrita da pasta."); }
        }
        /// <summary>
        /// With receive true it creates an invitation, using a fresh 20-byte random secret and no
        /// room. With false it joins one using the RemoteId and RemoteKey boxes. A call made while
        /// a session exists does nothing.
        /// </summary>
        private async System.Threading.Tasks.Task Start(bool receive)
        {
            if (session != null) return;
            Uri server = null; string name = null, room = null; byte[] secret = null; Session current = null;
            try
            {
                server = Rules.Server(Get<TextBox>("Server").Text);
                name = Rules.Name(Get<TextBox>("DisplayName").Text);
                room = receive ? null : Rules.Room(Get<TextBox>("RemoteId").Text);
                secret = receive ? Rules.Random(20) : Rules.ParseKey(Get<TextBox>("RemoteKey").Text);
                serverForInvite = server.ToString();
                // The final argument is always true on the inviting side, and true on the joining
                // side only when WantControl is checked.
                current = new Session(receive, name, room, secret, receive || Get<CheckBox>("WantControl").IsChecked == true);
                // The local secret bytes are wiped as soon as the constructor returns, before any
                // connection attempt.
                Array.Clear(secret, 0, secret.Length);
                // The session field is set before the callbacks are assigned, so the session ==
                // current checks inside them hold from the first event.
                session = current; SetBusy(true); SetStatus("Conectando ao servidor seguro…");
                current.Status = (text) => { if (session == current) SetStatus(text); };
                current.Invitation = (code, key) => UI(delegate {
                    if (session != current) return;
                    Get<TextBox>("OwnId").Text = code; Get<TextBox>("OwnKey").Text = key; Get<Button>("CopyInvite").IsEnabled = true;
                });
                // Ask returns a task that completes with the Decision when the modal consent
                // dialog closes, so the caller can await it from any thread.
                current.Ask = (technician, wanted) => Window.Dispatcher.InvokeAsync(() => AskConsent(current, technician, wanted)).Task;
                current.Connected = (control) => UI(delegate {
                    if (session != current) return;
                    Get<Border>("ChatPanel").Visibility = Visibility.Visible;
                    // The inviting side gets the floating control bar. The joining side opens a
                    // Viewer and passes it UserEnd, so closing the viewer ends the session.
                    if (receive) ShowBar(current, control); else { viewer = new Viewer(current, control, UserEnd); viewer.Window.Show(); }
                });
                // Returns a task the caller can await until the frame is shown. Frames are dropped
                // when there is no viewer, which is always true on the inviting side.
                current.Frame = (p) => Window.Dispatcher.InvokeAsync(() => { if (session == current && viewer != null) viewer.ShowFrame(p); }).Task;
                current.Permission = (paused, control, epoch) => UI(() => { if (session == current && viewer != null) viewer.Permissions(paused, control, epoch); });
                current.Chat = (text) => UI(() => { if (session == current) AppendChat("Contato: " + text); });
                current.Ended = () => UI(delegate { if (session == current) End(); });
                // Any exception from validation, construction or connecting lands in the catch
                // below. It shows validation messages as they are, and End resets the buttons even
                // if no session was stored. A failure that comes after this session was ended or
                // replaced is ignored.
                await current.Start(server);
            }
            catch (Exception ex) { if (session != current) return; SetStatus(ex is ArgumentException ? ex.Message : "Não foi possível conectar. Verifique o endereço WSS, o certificado, a internet e o servidor."); End(); }
        }
        /// <summary>
        /// Returns a Decision with nothing set when the session has changed, or when the dialog is
        /// refused, closed, or shut by the 60-second timer; only the two allow buttons set fields.
        /// Control can be granted only when wanted is true. The consent field lets End close the
        /// dialog, which makes ShowDialog return.
        /// </summary>
        private Decision AskConsent(Session current, string technician, bool wanted)
        {
            if (session != current) return new Decision();
            Decision result = new Decision();
            Window w = new Window { Owner = Window, Title = "Autorizar atendimento • SelveNia", Width = 540, Height = 450, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, Topmost = true };
            consent = w;
            StackPanel panel = new StackPanel { Margin = new Thickness(26) };
            panel.Children.Add(new TextBlock { Text = "Permitir este atendimento?", FontSize = 25, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = "Nome informado: " + technician + "\n\nConfirme o contato com seu técnico. A chave do convite confirma a posse do convite, não a identidade profissional. Sua tela principal ficará visível durante a sessão.", Margin = new Thickness(0, 16, 0, 14) });
            Button viewOnly = new Button { Content = "Permitir somente visualização" }; viewOnly.Click += (s, e) => { result.Allow = true; w.Close(); }; panel.Children.Add(viewOnly);
            if (wanted) { Button full = new Button { Content = "Permitir visualização, mouse e teclado", Style = (Style)Application.Current.FindResource("Primary") }; full.Click += (s, e) => { result.Allow = true; result.Control = true; w.Close(); }; panel.Children.Add(full); }
            Button deny = new Button { Content = "Recusar", IsCancel = true }; deny.Click += (s, e) => w.Close(); panel.Children.Add(deny);
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) }; timer.Tick += (s, e) => w.Close(); timer.Start();
            w.Content = panel; w.ShowDialog(); timer.Stop(); consent = null; return result;
        }
        /// <summary>
        /// Shown on the inviting side once connected. The control box starts checked and enabled
        /// only when control was granted, so a view-only session cannot turn control on here. Any
        /// change to either box sends both current states through ChangePermissions.
        /// </summary>
        private void ShowBar(Session current, bool control)
        {
            Window w = new Window { Title = "Prirofen • Atendimento ativo", Width = 730, Height = 116, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true };
            bar = w; StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14), VerticalAlignment = VerticalAlignment.Center };
            panel.Children.Add(new TextBlock { Text = "PRIROFEN\nSuporte ativo", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center });
            CheckBox pause = new CheckBox { Content = "Pausar tela", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
            CheckBox allow = new CheckBox { Content = "Permitir controle", IsChecked = control, IsEnabled = control, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) };
            RoutedEventHandler send = async (s, e) => { try { await current.ChangePermissions(pause.IsChecked == true, allow.IsChecked == true); } catch (Exception) { if (session != current) return; SetStatus("Conexão interrompida. Gere um novo convite."); End(); } };
            pause.Checked += send; pause.Unchecked += send; allow.Checked += send; allow.Unchecked += send;
            panel.Children.Add(pause); panel.Children.Add(allow);
            Button stop = new Button { Content = "Encerrar atendimento", Style = (Style)Application.Current.FindResource("Danger") }; stop.Click += (s, e) => UserEnd(); panel.Children.Add(stop);
            // Closing the bar from its title bar ends the session, unless End is the one closing
            // it.
            w.Content = panel; w.Closed += delegate { if (!ending) UserEnd(); }; w.Show();
        }
        private void AppendChat(string text)
        {
            TextBox box = Get<TextBox>("ChatLog");
            // Once the log passes 100000 characters it is cut to its last 80000 before the new
            // line is appended, which bounds its size. For example, 100050 characters become the
            // final 80000.
            if (box.Text.Length > 100000) box.Text = box.Text.Substring(box.Text.Length - 80000);
            box.AppendText(text + Environment.NewLine); box.ScrollToEnd();
        }
        private void SetBusy(bool busy)
        {
            // Locks the inputs for the whole session; End is enabled only while a session is
            // active.
            foreach (string name in new[] { "Create", "Connect", "PasteInvite", "SaveSettings" }) Get<Button>(name).IsEnabled = !busy;
            foreach (string name in new[] { "Server", "DisplayName", "RemoteId", "RemoteKey" }) Get<TextBox>(name).IsEnabled = !busy;
            Get<Button>("End").IsEnabled = busy;
        }
        /// <summary>
        /// Ignored while End is already running, for example when End closes a viewer whose close
        /// callback calls UserEnd.
        /// </summary>
        private void UserEnd() { if (ending) return; SetStatus("Atendimento encerrado. Gere um novo convite quando precisar."); End(); }
        private void End()
        {
            if (ending) return; ending = true;
            // The field is cleared before Dispose, so callbacks arriving during or after disposal
            // fail their session == current checks. Called with no session, End only resets the
            // form.
            Session current = session; session = null;
            if (current != null) current.Dispose();
            if (consent != null) consent.Close();
            if (bar != null) { bar.Close(); bar = null; }
            if (viewer != null) { viewer.Window.Close(); viewer = null; }
            SetBusy(false); Get<Button>("CopyInvite").IsEnabled = false;
            Get<TextBox>("OwnId").Text = "—"; Get<TextBox>("OwnKey").Text = "Convite encerrado"; Get<TextBox>("RemoteKey").Clear(); Get<Border>("ChatPanel").Visibility = Visibility.Collapsed; Get<TextBox>("ChatLog").Clear(); ending = false;
        }
        /// <summary>
        /// Captures the session once, so an End during the await does not change which session is
        /// used. The line is echoed and the input cleared only after the send succeeds and while
        /// that session is still current, and a send failure ends it only then.
        /// </summary>
        private async System.Threading.Tasks.Task SendChat() { Session current = session; if (current == null) return; string text = Get<TextBox>("ChatInput").Text.Trim(); if (text.Length == 0) return; try { await current.SendChat(text); if (session != current) return; AppendChat("Você: " + text); Get<TextBox>("ChatInput").Clear(); } catch (Exception) { if (session == current) End(); } }
    }
}
