/*
 * Runs the backup window: it keeps an editable list of source rows, decides per scope which rows
 * are eligible, works out which store folder to read or write, and hands the work to BackupService
 * with a progress reporter and a cancellation token. The constructor restores the saved profile,
 * merges detected sources and loads the store's snapshot list. Later, scope changes, store edits
 * and dialogs all feed back into ApplyMode and LoadSnapshots. Every long task goes through Run,
 * which allows one operation at a time, locks the input panels and shares its token with Cancel
 * and the Closing handler. Choices are saved to the profile before each backup and on close.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public partial class BackupWindow : Window {
    /// <summary>
    /// The program and settings paths and the project are passed to BackupDiscovery. Lifetime is
    /// linked into every operation's token, so its cancellation also stops a running task.
    /// </summary>
    readonly string program, settings, profile; readonly ProjectDocument? project; readonly CancellationToken lifetime;
    readonly ObservableCollection<BackupSourceRow> sources = [];
    readonly BackupService service = new();
    readonly Stopwatch watch = new();
    readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Non-null exactly while Run is executing an action; Run, Cancel and the Closing handler all
    /// check or use it.
    /// </summary>
    CancellationTokenSource? operation;
    /// <summary>
    /// ready stays false while the constructor fills the combo boxes, so ModeChanged ignores those
    /// selection changes. closing records a close request that waits until the running operation
    /// has ended.
    /// </summary>
    bool closing, ready;
    /// <summary>
    /// Math.Max turns an empty selection (-1) into 0. The cast ties the combo item order to the
    /// enum's numeric values.
    /// </summary>
    BackupMode Mode => (BackupMode)Math.Max(0, ModeBox.SelectedIndex);
    public BackupWindow(string program, string settings, ProjectDocument? project, CancellationToken lifetime) {
        this.program = program; this.settings = settings; this.project = project; this.lifetime = lifetime; profile = Path.Combine(settings, "backup-profile.json");
        InitializeComponent(); SourcesGrid.ItemsSource = sources; CompressionBox.ItemsSource = new[] { "Schnell", "Stärker komprimieren" }; CompressionBox.SelectedIndex = 0;
        ModeBox.ItemsSource = new[] { "Installation und Einstellungen · ohne Projekte", "Nur Projekte · einzelne Archivdatei", "Alles · einschließlich persönlicher Projektdaten" }; ModeBox.SelectedIndex = 0;
        // Scope is clamped to 0..2 so a damaged profile cannot select a missing combo item. Any
        // read or parse failure only shows a message and leaves the defaults in place.
        try { if (File.Exists(profile) && JsonSerializer.Deserialize<BackupProfile>(File.ReadAllText(profile)) is { } old) { StoreBox.Text = old.Store; CompressionBox.SelectedIndex = old.Optimal ? 1 : 0; ModeBox.SelectedIndex = Math.Clamp(old.Scope, 0, 2); foreach (var source in old.Sources) sources.Add(source); } }
        catch (Exception exception) { StatusText.Text = "Sicherungsprofil nicht lesbar: " + exception.Message; }
        // ApplyMode runs after the profile's rows are added, so every row's Use is recomputed from
        // policy for the restored scope.
        ready = true; AddDetected(); ApplyMode(); LoadSnapshots(); clock.Tick += (_, _) => Elapsed.Text = "Laufzeit " + watch.Elapsed.ToString(@"hh\:mm\:ss");
        // While an operation runs, closing is refused and cancellation is requested instead; Run's
        // finally calls Close again once closing is set. With no operation running, the profile is
        // saved, and if saving fails the window stays open so the message can be read.
        Closing += (_, e) => { if (operation != null) { closing = true; e.Cancel = true; operation.Cancel(); StatusText.Text = "Vorgang wird beendet …"; } else { try { SaveProfile(); } catch (Exception exception) { StatusText.Text = exception.Message; e.Cancel = true; } } };
        Closed += (_, _) => clock.Stop();
        // Keeps the window at most 1040×760 but inside 96%/94% of the work area, and lowers the
        // minimums so they never exceed the chosen size.
        Width = Math.Min(1040, SystemParameters.WorkArea.Width * .96); Height = Math.Min(760, SystemParameters.WorkArea.Height * .94); MinHeight = Math.Min(MinHeight, Height); MinWidth = Math.Min(MinWidth, Width);
    }

    /// <summary>
    /// Overwrites every row's Use, including ticks the user set by hand. Refresh is needed because
    /// the rows are plain objects whose changes the grid does not otherwise display.
    /// </summary>
    void ApplyMode() { foreach (var source in sources) source.Use = BackupPolicy.Eligible(source.Tag, Mode); SourcesGrid.Items.Refresh(); }
    /// <summary>
    /// CommitEdit is called twice, first for the cell and then for the row, so an unfinished
    /// checkbox edit is committed before ApplyMode replaces the values.
    /// </summary>
    void ModeChanged(object sender, SelectionChangedEventArgs e) { if (!ready) return; SourcesGrid.CommitEdit(); SourcesGrid.CommitEdit(); ApplyMode(); LoadSnapshots(); }
    /// <summary>
    /// Resolves the store for reading. An archive file path is returned as is. A store folder (one
    /// containing backup-format.json) is kept in Project scope, when it has no snapshots, or when
    /// its first snapshot's scope matches. Otherwise a sibling folder is used. Example:
    /// "D:\B\Installation" read in All scope becomes "D:\B\Alles".
    /// </summary>
    string ReadStore() {
        string path = StoreBox.Text.Trim();
        if (File.Exists(path)) return path;
        if (File.Exists(Path.Combine(path, "backup-format.json"))) {
            string? snapshot = BackupService.Snapshots(path).FirstOrDefault();
            return Mode == BackupMode.Projects || snapshot is null || BackupService.SnapshotMode(path, snapshot) == Mode ? path : Path.Combine(Path.GetDirectoryName(path)!, Mode == BackupMode.All ? "Alles" : "Installation");
        }
        // A plain parent folder gets the scope subfolder, e.g. "D:\B" becomes "D:\B\Installation".
        return Path.Combine(path, Mode == BackupMode.All ? "Alles" : "Installation");
    }
    /// <summary>
    /// Resolves the store for writing in the two non-project scopes. Unlike ReadStore, an existing
    /// store folder without any snapshot is not reused; the sibling scope folder is chosen instead.
    /// </summary>
    string WriteStore() {
        string path = StoreBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Sicherungsordner auswählen.");
        string needed = Mode == BackupMode.All ? "Alles" : "Installation";
        // A chosen archive file is replaced by the folder that holds it.
        if (File.Exists(path)) path = Path.GetDirectoryName(path)!;
        if (File.Exists(Path.Combine(path, "backup-format.json"))) {
            string? snapshot = BackupService.Snapshots(path).FirstOrDefault();
            return snapshot != null && BackupService.SnapshotMode(path, snapshot) == Mode ? path : Path.Combine(Path.GetDirectoryName(path)!, needed);
        }
        return Path.Combine(path, needed);
    }
    void OpenArchive(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog { Title = "Projektsicherung öffnen", Filter = "DravaFen-Sicherung|*.mvfbackup;*.zip|Alle Dateien|*.*" };
        if (dialog.ShowDialog(this) == true) { StoreBox.Text = dialog.FileName; LoadSnapshots(); }
    }
    void Add(BackupSource source) {
        // Only one row may keep the "settings" tag: when a new settings path arrives, every other
        // settings row is demoted to "data".
        if (source.Tag == "settings") foreach (var other in sources.Where(s => s.Tag == "settings" && !string.Equals(s.Path, source.Path, StringComparison.OrdinalIgnoreCase))) other.Tag = "data";
        // Paths are compared ignoring case, so the same folder is never listed twice. On a repeat,
        // only the tag is updated, and a "data" tag never overwrites a more specific one. Use is
        // left as it was.
        var existing = sources.FirstOrDefault(s => string.Equals(s.Path, source.Path, StringComparison.OrdinalIgnoreCase));
        if (existing is null) sources.Add(new BackupSourceRow { Path = source.Path, Label = source.Label, Tag = source.Tag, Use = BackupPolicy.Eligible(source.Tag, Mode) });
        else if (source.Tag != "data") existing.Tag = source.Tag;
    }
    void AddDetected() { foreach (var source in BackupDiscovery.Find(program, settings, project)) Add(source); }
    void FindSources(object sender, RoutedEventArgs e) { AddDetected(); ApplyMode(); }
    void AddFolder(object sender, RoutedEventArgs e) {
        var dialog = new OpenFolderDialog { Title = "Zu sichernden Ordner wählen" };
        // Folders added by hand count as plain data in Installation scope and as project folders
        // in the other scopes, which controls their eligibility and whether they appear in the
        // excluded list.
        if (dialog.ShowDialog(this) == true) Add(new BackupSource(dialog.FolderName, Path.GetFileName(dialog.FolderName), Mode == BackupMode.Installation ? "data" : "project"));
    }
    void AddFile(object sender, RoutedEventArgs e) {
        var dialog = new OpenFileDialog { Title = "Zu sichernde Dateien wählen", Multiselect = true };
        if (dialog.ShowDialog(this) == true) foreach (string file in dialog.FileNames) Add(new BackupSource(file, Path.GetFileName(file), Mode == BackupMode.Installation ? "data" : "project_asset"));
    }
    /// <summary>
    /// Removes only the single selected row; the change reaches the profile on the next save.
    /// </summary>
    void Remove(object sender, RoutedEventArgs e) { if (SourcesGrid.SelectedItem is BackupSourceRow row) sources.Remove(row); }
    void PickStore(object sender, RoutedEventArgs e) { var dialog = new OpenFolderDialog { Title = "Leeren Sicherungsordner oder vorhandenen DravaFen-Sicherungsordner wählen" }; if (dialog.ShowDialog(this) == true) { StoreBox.Text = dialog.FolderName; LoadSnapshots(); } }
    void StoreChanged(object sender, RoutedEventArgs e) => LoadSnapshots();
    void RefreshSnapshots(object sender, RoutedEventArgs e) => LoadSnapshots();
    /// <summary>
    /// Any failure, such as a missing folder or an empty store box, leaves an empty list, and
    /// Snapshot then refuses to run. SelectedIndex 0 picks the first listed snapshot.
    /// </summary>
    void LoadSnapshots() { try { SnapshotBox.ItemsSource = BackupService.Snapshots(ReadStore()); SnapshotBox.SelectedIndex = 0; } catch { SnapshotBox.ItemsSource = Array.Empty<string>(); } }
    string Snapshot => SnapshotBox.SelectedItem as string ?? throw new InvalidDataException("Zuerst einen Sicherungsordner mit vorhandenem Sicherungsstand wählen.");
    void SaveProfile() {
        SourcesGrid.CommitEdit(); SourcesGrid.CommitEdit();
        // The profile is written to a temporary file and then moved over the old one, so a failed
        // write never leaves a half-written profile.
        Directory.CreateDirectory(settings); string temporary = profile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new BackupProfile(StoreBox.Text.Trim(), CompressionBox.SelectedIndex == 1, [.. sources], (int)Mode), new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, profile, true);
    }
    /// <summary>
    /// Created on the UI thread, so the callbacks run there and may touch controls. A Total of 0 or
    /// less switches the bar to indeterminate. Example: 50 of 200 done gives a value of 25.
    /// </summary>
    IProgress<BackupProgress> Progress() => new Progress<BackupProgress>(p => {
        StatusText.Text = p.Message; Bar.IsIndeterminate = p.Total <= 0; if (p.Total > 0) Bar.Value = Math.Clamp(100.0 * p.Done / p.Total, 0, 100);
    });
    async Task Run(Func<CancellationToken, Task> action) {
        // A second request while one is running is dropped silently.
        if (operation != null) return;
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime); watch.Restart(); clock.Start(); ScopeTools.IsEnabled = SourceTools.IsEnabled = TargetTools.IsEnabled = Actions.IsEnabled = false; CancelButton.IsEnabled = true; Bar.IsIndeterminate = true;
        try { await action(operation.Token); }
        catch (OperationCanceledException) { StatusText.Text = "Abgebrochen. Bereits fertige Sicherungsstände bleiben erhalten; kein unvollständiger Stand wird freigegeben."; }
        catch (Exception exception) { StatusText.Text = exception.Message; }
        finally { operation.Dispose(); operation = null; clock.Stop(); watch.Stop(); ScopeTools.IsEnabled = SourceTools.IsEnabled = TargetTools.IsEnabled = Actions.IsEnabled = true; CancelButton.IsEnabled = false; Bar.IsIndeterminate = false; if (closing) Close(); }
    }
    async void Create(object sender, RoutedEventArgs e) {
        try {
            // A row must be ticked and also eligible for the scope, because a user may tick a row
            // that the policy excludes. SaveProfile runs first, and its errors end up in the outer
            // catch.
            SaveProfile(); var mode = Mode; var selected = sources.Where(s => s.Use && BackupPolicy.Eligible(s.Tag, mode)).Select(s => new BackupSource(s.Path, s.Label, s.Tag)).ToArray(); bool optimal = CompressionBox.SelectedIndex == 1;
            // Paths of all project-tagged rows, whether ticked or not, are passed to CreateAsync
            // in the non-project scopes.
            var excluded = sources.Where(s => BackupPolicy.Project(s.Tag)).Select(s => s.Path).ToArray();
            if (mode == BackupMode.Projects) {
                var dialog = new SaveFileDialog { Title = "Projekte als einzelne Sicherungsdatei speichern", Filter = "DravaFen-Projektsicherung|*.mvfbackup", FileName = "DravaFen_Projekte_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mvfbackup" };
                if (dialog.ShowDialog(this) != true) return; string file = dialog.FileName;
                await Run(async token => {
                    // The project archive is built as a snapshot in a uniquely named folder beside
                    // the target file and then exported. The finally block deletes that folder
                    // even after cancellation or an error.
                    string temporary = Path.Combine(Path.GetDirectoryName(file)!, ".mvf_projectbackup_" + Guid.NewGuid().ToString("N"));
                    try { var result = await service.CreateAsync(temporary, selected, optimal, Progress(), token, mode, null); await service.ExportArchiveAsync(temporary, result.Id, file, Progress(), token); StoreBox.Text = file; LoadSnapshots(); StatusText.Text = "Projekte als einzelne komprimierte Datei gesichert: " + file; }
                    finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
                });
            } else {
                string store = WriteStore();
                // Sizes are divided by 1073741824 (2^30), so 5368709120 bytes are shown as 5.00
                // GB.
                await Run(async token => { var result = await service.CreateAsync(store, selected, optimal, Progress(), token, mode, excluded); StoreBox.Text = store; LoadSnapshots(); StatusText.Text = $"Sicherung fertig: {store} · {result.Files} Dateien, {result.Bytes / 1073741824.0:0.00} GB Inhalt; {result.AddedBytes / 1073741824.0:0.00} GB neu gespeichert. Mit Sicherung prüfen kontrollieren."; });
            }
        } catch (Exception exception) { StatusText.Text = exception.Message; }
    }
    /// <summary>
    /// ReadStore and Snapshot are evaluated inside the action, so their exceptions are shown by
    /// Run's catch.
    /// </summary>
    async void Verify(object sender, RoutedEventArgs e) => await Run(async token => { await service.VerifyAsync(ReadStore(), Snapshot, Progress(), token); StatusText.Text = "Alle Inhalte dieses Sicherungsstands mit SHA-256 geprüft."; });
    async void Restore(object sender, RoutedEventArgs e) {
        var dialog = new OpenFolderDialog { Title = "Ziel-Laufwerk/Ordner wählen; darunter wird ein neuer Wiederherstellungsordner angelegt" }; if (dialog.ShowDialog(this) != true) return;
        // The timestamp plus six hex characters of a new GUID give a new folder on every run, even
        // for two restores in the same second.
        string destination = Path.Combine(dialog.FolderName, "DravaFen_Wiederhergestellt_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);
        await Run(async token => { var result = await service.RestoreAsync(ReadStore(), Snapshot, destination, Progress(), token); StatusText.Text = "Wiederhergestellt: " + result.Directory + ". Bestehende Installation unverändert. Pfadübersicht liegt in Wiederherstellung.txt."; });
    }
    /// <summary>
    /// Only signals the token; the running action throws OperationCanceledException, and Run
    /// reports it.
    /// </summary>
    void Cancel(object sender, RoutedEventArgs e) => operation?.Cancel();
    void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// When a profile has no Scope, the constructor default selects Installation.
    /// </summary>
    sealed record BackupProfile(string Store, bool Optimal, System.Collections.Generic.List<BackupSourceRow> Sources, int Scope = (int)BackupMode.Installation);
}
