/*
 * Manages one actor's reference collection, which lives as JSON inside the project document, and
 * passes every change to RoleLearningService. Each button handler wraps its service call in Run.
 * Run allows only one operation at a time, disables the editor while it runs and rebuilds the
 * sample list afterwards through Refresh. The operation field doubles as the busy flag that
 * UpdateCrop, EnabledChanged and OnClosing check. The refreshing flag keeps Refresh's own checkbox
 * update from being saved back as a user change.
 */
using Microsoft.Win32;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DravaFen.Desktop;

public partial class RoleLearningWindow : Window
{
    /// <summary>
    /// The first entry is the head category that IsHead tests for, and Categories[0] is also the
    /// fallback when a sample's purpose matches none of these ids.
    /// </summary>
    private static readonly ReferenceCategory[] Categories =
    [
        new("identity_head", "Identität / Kopf"),
        new("expression", "Mimik / Gesichtsausdruck"),
        new("full_body", "Ganzkörper"),
        new("costume", "Kleidung / Kostüm"),
        new("prop", "Requisit / Detail")
    ];
    private readonly ProjectDocument project;
    private readonly int actor;
    private readonly RoleLearningService service;
    private readonly CancellationToken lifetime;
    /// <summary>
    /// Non-null exactly while Run is executing an action; Cancel and OnClosing cancel through it.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool IsHead => (PurposeBox.SelectedItem as ReferenceCategory)?.Id == "identity_head";
    /// <summary>
    /// True only inside Refresh, so that setting EnabledBox.IsChecked there does not start an
    /// EnableAsync save.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Set when closing was vetoed during an operation; Run's finally block then closes the window.
    /// </summary>
    private bool closeAfterOperation;
    public RoleLearningWindow(ProjectDocument project, int actor, MediaService media, IProjectRepository repository, CancellationToken token)
    {
        this.project = project;
        this.actor = actor;
        service = new RoleLearningService(media, repository);
        lifetime = token;
        InitializeComponent();
        Heading.Text = $"Rollenreferenzen · Figur {actor}";
        PurposeBox.ItemsSource = Categories; PurposeBox.SelectedIndex = 0;
        ExpressionBox.ItemsSource = RoleLearningService.Expressions; ExpressionBox.SelectedIndex = 0;
        ViewBox.ItemsSource = RoleLearningService.Views; ViewBox.SelectedIndex = 0;
        // Actor 1 shows the "hero" asset, and every other actor number shows "hero2"; a missing
        // file leaves the image empty.
        OriginalImage.Source = LoadImage(project.Asset(actor == 1 ? "hero" : "hero2"));
        CropPad.CropChanged += (_, _) => UpdateCrop();
        // Sizes are capped at 96 % and 94 % of the work area, and the minimums below never exceed
        // the chosen size, so small screens still fit the window.
        Width = Math.Min(1220, SystemParameters.WorkArea.Width * .96);
        Height = Math.Min(790, SystemParameters.WorkArea.Height * .94);
        MinWidth = Math.Min(940, Width);
        MinHeight = Math.Min(640, Height);
        Refresh();
        Closing += OnClosing;
    }
    /// <summary>
    /// Rebuilds the list from the collection JSON, keeping the given id or the current selection
    /// selected. Approved samples show their approved image, others their candidate. A label reads
    /// e.g. "★ Freigegeben · Vorne · Identität / Kopf" over "clip.mp4 · 12.50 s", with "· Bild"
    /// when the sample has no video hash. A missing samples array gives an empty list.
    /// </summary>
    private void Refresh(string? id = null)
    {
        refreshing = true;
        try
        {
            id ??= Selected?.Id;
            var collection = VideoRoleReferences.Collection(project, actor);
            var items = (collection?["samples"] as JsonArray ?? new()).OfType<JsonObject>().Select(s => new SampleItem(
                JsonValues.Text(s, "id"),
                project.Resolve(JsonValues.Flag(s, "approved") ? JsonValues.Text(s, "image") : JsonValues.Text(s, "candidate")),
                (JsonValues.Text(s, "id") == JsonValues.Text(collection, "primary_id") ? "★ " : "") +
                (JsonValues.Flag(s, "approved") ? "Freigegeben · " + JsonValues.Text(s, "view") : "Ungeprüft") +
                " · " + Categories.FirstOrDefault(cat => cat.Id == JsonValues.Text(s, "purpose", "identity_head"))?.Label + "\n" +
                JsonValues.Text(s, "video_name") + (JsonValues.Text(s, "video_sha256").Length > 0
                    ? $" · {JsonValues.Number(s, "seconds"):0.00} s" : " · Bild"), s)).ToArray();
            Samples.ItemsSource = items;
            // If the remembered sample is gone, for example after Remove, the first item is
            // selected; with no items the selection is null.
            Samples.SelectedItem = items.FirstOrDefault(s => s.Id == id) ?? items.FirstOrDefault();
            EnabledBox.IsChecked = JsonValues.Flag(collection, "enabled");
            // Only head views count against the fixed total of six; detail references are counted
            // separately.
            StatusText.Text = $"{VideoRoleReferences.Approved(collection).Count}/6 Kopfansichten · {VideoRoleReferences.Details(collection).Count} Zusatzreferenzen · {Samples.Items.Count} Kandidaten. Änderungen werden gespeichert.";
        }
        finally { refreshing = false; }
    }
    /// <summary>
    /// Loads the candidate image, even for approved samples, with its stored crop truncated to
    /// whole pixels, then restores purpose, view and expression. Errors show in the status line
    /// instead of propagating.
    /// </summary>
    private void SelectSample(object sender, SelectionChangedEventArgs e)
    {
        if (Selected is null) { CropPad.Clear(); return; }
        try
        {
            var data = Selected.Data;
            var crop = data["crop"];
            HeadCrop? headCrop = crop is null ? null : new(
                (int)JsonValues.Number(crop, "x"),
                (int)JsonValues.Number(crop, "y"),
                (int)JsonValues.Number(crop, "width"),
                (int)JsonValues.Number(crop, "height"));
            CropPad.Load(project.Resolve(JsonValues.Text(data, "candidate")), headCrop);
            // Changing the purpose raises PurposeChanged; the explicit UpdatePurpose below still
            // runs when the purpose did not change.
            PurposeBox.SelectedItem = Categories.FirstOrDefault(cat => cat.Id == JsonValues.Text(data, "purpose", "identity_head")) ?? Categories[0];
            ViewBox.SelectedItem = JsonValues.Text(data, "view", RoleLearningService.Views[0]);
            ExpressionBox.SelectedItem = JsonValues.Text(data, "expression", "Neutral");
            UpdatePurpose();
        }
        catch (Exception ex) { StatusText.Text = ex.Message; }
    }
    /// <summary>
    /// Approve needs no running operation and a selected sample. For head samples it also needs a
    /// crop of at least 64 × 64, so a 63 × 200 crop keeps the button disabled. Other categories
    /// need no crop.
    /// </summary>
    private void UpdateCrop()
    {
        var crop = CropPad.Crop;
        ApproveButton.IsEnabled = operation is null && Selected is not null && (!IsHead || crop is not null && crop.Width >= 64 && crop.Height >= 64);
        CropInfo.Text = IsHead ? crop is null ? "Kopfausschnitt markieren (mindestens 64 × 64 Pixel)." : $"Kopfausschnitt: {crop.Width} × {crop.Height} Pixel" : "Das vollständige Bild wird als Zusatzreferenz gespeichert.";
    }
    /// <summary>
    /// Returns false at once if another operation is running, and true only when the action
    /// completes without throwing. Refresh runs on success, cancel and error alike, so views saved
    /// before a failure still appear.
    /// </summary>
    private async Task<bool> Run(Func<CancellationToken, Task> action)
    {
        if (operation is not null) return false;
        var success = false;
        // Linked to the window's lifetime token, so either the cancel button or the owner's token
        // can stop the action.
        operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        Editor.IsEnabled = EnabledBox.IsEnabled = ImportTools.IsEnabled = false; CancelButton.IsEnabled = true;
        try { await action(operation.Token); Refresh(); success = true; }
        catch (OperationCanceledException) { Refresh(); StatusText.Text = "Vorgang abgebrochen. Bereits gespeicherte Ansichten bleiben erhalten."; }
        catch (Exception ex) { Refresh(); StatusText.Text = ex.Message; }
        finally { operation.Dispose(); operation = null; Editor.IsEnabled = EnabledBox.IsEnabled = ImportTools.IsEnabled = true; CancelButton.IsEnabled = false; UpdateCrop(); if (closeAfterOperation) Close(); }
        return success;
    }
    private async void AddVideos(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Title = "Gelungene Aufnahmen dieser Figur wählen", Filter = "Videos|*.mp4;*.mov;*.mkv;*.avi;*.webm", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        // Files are imported one after another. A cancel stops at the current file, and earlier
        // files stay imported. Each Progress is created on the UI thread, so its messages update
        // StatusText there.
        await Run(async token => { foreach (var file in dialog.FileNames) await service.ImportAsync(project, actor, file, new Progress<string>(message => StatusText.Text = message), token); });
    }
    private void PurposeChanged(object sender, SelectionChangedEventArgs e) => UpdatePurpose();
    /// <summary>
    /// Returns early while the combo boxes or crop pad are still unassigned. Otherwise it switches
    /// the view list between head and body views and refreshes the instructions and the approve
    /// state.
    /// </summary>
    private void UpdatePurpose()
    {
        if (ViewBox is null || ExpressionBox is null || CropPad is null) return;
        var view = ViewBox.SelectedItem as string;
        ViewBox.ItemsSource = IsHead ? RoleLearningService.Views : RoleLearningService.BodyViews;
        // Keeps the previous view if the new list contains it, otherwise falls back to "Vorne".
        ViewBox.SelectedItem = (IsHead ? RoleLearningService.Views : RoleLearningService.BodyViews).Contains(view) ? view : "Vorne";
        ExpressionLabel.Visibility = ExpressionBox.Visibility = IsHead ? Visibility.Collapsed : Visibility.Visible;
        CropInstruction.Text = IsHead ? "Kopfausschnitt markieren: Haare, Ohren, Monokel/Brille und Kinn. Andere Personen möglichst ausschließen." : "Zusatzreferenz: Das vollständige Foto einschließlich Kleidung und Körperproportionen bleibt erhalten. Keine Markierung notwendig.";
        UpdateCrop();
    }
    private async void AddImages(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Title = "Rollenbilder auswählen (auch KI-generierte Referenzen)", Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp", Multiselect = true };
        if (dialog.ShowDialog(this) != true) return;
        await Run(token => service.ImportImagesAsync(project, actor, dialog.FileNames, new Progress<string>(message => StatusText.Text = message), token));
    }
    private async void Approve(object sender, RoutedEventArgs e)
    {
        // Head samples are approved with their crop. Other categories are approved with category,
        // view and expression, where the expression defaults to "Neutral".
        if (Selected is not { } sample || ViewBox.SelectedItem is not string view) return;
        if (IsHead)
        {
            if (CropPad.Crop is not { } crop) return;
            await Run(token => service.ApproveAsync(project, actor, sample.Id, crop, view, token));
            return;
        }
        if (PurposeBox.SelectedItem is not ReferenceCategory category) return;
        await Run(token => service.ApproveDetailAsync(project, actor, sample.Id, category.Id, view, ExpressionBox.SelectedItem as string ?? "Neutral", token));
    }
    private void ClearCrop(object sender, RoutedEventArgs e) => CropPad.Crop = null;
    private async void Primary(object sender, RoutedEventArgs e)
    {
        if (Selected is { } sample) await Run(token => service.PrimaryAsync(project, actor, sample.Id, token));
    }
    private async void Remove(object sender, RoutedEventArgs e)
    {
        if (Selected is { } sample) await Run(token => service.RemoveAsync(project, actor, sample.Id, token));
    }
    /// <summary>
    /// Ignored during Refresh, before the window has loaded and while an operation runs, so only
    /// user clicks are saved.
    /// </summary>
    private async void EnabledChanged(object sender, RoutedEventArgs e)
    {
        if (refreshing || !IsLoaded || operation is not null) return;
        var enabled = EnabledBox.IsChecked == true;
        await Run(token => service.EnableAsync(project, actor, enabled, token));
    }
    private async void Export(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new() { FileName = $"DravaFen_Figur{actor}_Referenzen.zip", Filter = "Rollenreferenzen|*.zip" };
        // The success text replaces the status only when Run returned true; otherwise the cancel
        // or error message set by Run remains.
        if (dialog.ShowDialog(this) == true && await Run(async token => await service.ExportAsync(project, actor, dialog.FileName, token))) StatusText.Text = "Kopfansichten und optionale Detailreferenzen exportiert. Kein 3D-Modell.";
    }
    private async void ImportRole(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { Title = "DravaFen-Rollenreferenzen importieren", Filter = "Rollenreferenzen|*.zip" };
        if (dialog.ShowDialog(this) == true && await Run(token => service.ImportRoleAsync(project, actor, dialog.FileName, token))) StatusText.Text = "Ansichten importiert. Bitte mit dem Original dieser Figur vergleichen und einzeln freigeben.";
    }
    private async void NewCollection(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the user confirms with Yes.
        if (MessageBox.Show(this, "Eine leere Sammlung für das aktuelle Originalbild beginnen? Die bisherige Sammlung wird archiviert und deaktiviert.", "Neue Rollensammlung", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await Run(token => service.NewCollectionAsync(project, actor, token));
    }
    /// <summary>
    /// Does nothing when no operation is running.
    /// </summary>
    private void Cancel(object sender, RoutedEventArgs e) => operation?.Cancel();
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// While an operation runs, the close is vetoed and the operation is cancelled. Run's finally
    /// block calls Close again, and by then operation is null, so the window closes.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (operation is null) return;
        closeAfterOperation = true; e.Cancel = true; operation.Cancel(); StatusText.Text = "Vorgang wird beendet …";
    }
    private SampleItem? Selected => Samples.SelectedItem as SampleItem;
    /// <summary>
    /// OnLoad reads the whole file during EndInit, so the stream can be disposed right after.
    /// Freeze makes the bitmap read-only. A missing file yields null.
    /// </summary>
    private static BitmapImage? LoadImage(string path)
    {
        if (!File.Exists(path)) return null;
        using FileStream stream = File.OpenRead(path);
        BitmapImage image = new(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze(); return image;
    }
    /// <summary>
    /// Data is the sample's JSON object from the collection that Refresh read; Thumbnail is the
    /// resolved path the list template binds to.
    /// </summary>
    private sealed record SampleItem(string Id, string Thumbnail, string Label, JsonObject Data);
    /// <summary>
    /// ToString returns Label, which is the text PurposeBox displays for each category.
    /// </summary>
    private sealed record ReferenceCategory(string Id, string Label) { public override string ToString() => Label; }
}
