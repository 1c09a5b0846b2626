/*
 * Provides a window for browsing and editing the project's role library. Every edit runs through
 * Execute, which blocks overlapping actions, disables the command bar, calls
 * CharacterLibraryService with the shared cancellation token, and then rebuilds the list through
 * Refresh. Refresh rebuilds the list from the project JSON and keeps the selected role by id.
 * UpdateSelectedRole fills the preview, the detail list and the editor fields from the selected
 * role's JsonObject. Clipboard pastes, whether started by buttons or by Ctrl+V, go through
 * ImageFromClipboard and PasteClipboardAsync. These hand a file path to the service and delete any
 * temporary PNG afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DravaFen.Application;
using DravaFen.Domain;
using DravaFen.Infrastructure;

namespace DravaFen.Desktop;

public partial class CharacterLibraryWindow : System.Windows.Window
{
    /// <summary>
    /// The same project document is read by Refresh and changed by every service call, so the list
    /// always reflects the latest saved state.
    /// </summary>
    private readonly ProjectDocument project;
    private readonly CharacterLibraryService service;
    /// <summary>
    /// Passed to every service call so that the owner can cancel long saves, imports and exports.
    /// Execute reports a cancellation as "Vorgang abgebrochen."
    /// </summary>
    private readonly System.Threading.CancellationToken token;

    /// <summary>
    /// The Ids double as the stored detail purpose, except style_variant, which DetailPurpose
    /// expands with the active look mode. Category.ToString returns the German label, which the
    /// combo box displays.
    /// </summary>
    private static readonly Category[] Categories =
    [
        new("identity_head", "Gesicht / Identität"),
        new("expression", "Gesichtsausdruck"),
        new("full_body", "Ganzkörper"),
        new("costume", "Kostüm / Kleidung"),
        new("prop", "Requisit / Detail"),
        new("style_variant", "Rollenbild für aktiven Bildstil")
    ];

    /// <summary>
    /// Null when nothing is selected or the list is empty; almost every handler checks this first
    /// and does nothing in that case.
    /// </summary>
    private RoleItem? Selected => RoleList.SelectedItem as RoleItem;

    public CharacterLibraryWindow(ProjectDocument p, MediaService media,
        IProjectRepository repository, System.Threading.CancellationToken ct,
        bool openPackageImport = false)
    {
        project = p;
        service = new CharacterLibraryService(media, repository);
        token = ct;
        InitializeComponent();
        // Deferring the import to ContextIdle after Loaded lets the window finish rendering before
        // the file dialog opens over it as owner.
        if (openPackageImport)
            Loaded += (_, _) => Dispatcher.BeginInvoke(
                new Action(() => ImportPackage(this, new System.Windows.RoutedEventArgs())),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        RoleTypeBox.ItemsSource = new[]
        {
            new Category("person", "Person"), new Category("animal", "Tier"),
            new Category("vehicle", "Fahrzeug"), new Category("object", "Gegenstand")
        };
        // With SelectedValuePath set to Id, SelectedValue reads and writes plain type strings such
        // as "person". UpdateSelectedRole and SaveRoleType rely on that.
        RoleTypeBox.SelectedValuePath = "Id";
        CategoryBox.ItemsSource = Categories;
        CategoryBox.SelectedIndex = 0;
        ViewBox.ItemsSource = RoleLearningService.BodyViews;
        ViewBox.SelectedIndex = 0;
        ExpressionBox.ItemsSource = RoleLearningService.Expressions;
        ExpressionBox.SelectedIndex = 0;
        // Caps the window at 1130×740 but shrinks it on small screens; for example, a
        // 1000-pixel-wide work area gives 960, while an 800-pixel-high one still gives 740 because
        // 752 exceeds the cap.
        Width = Math.Min(1130, System.Windows.SystemParameters.WorkArea.Width * 0.96);
        Height = Math.Min(740, System.Windows.SystemParameters.WorkArea.Height * 0.94);
        Refresh();
    }

    /// <summary>
    /// Returns null for a missing file, so callers show an empty image rather than failing. OnLoad
    /// decodes the whole file during EndInit, which lets the stream be disposed right away and
    /// leaves the image file unlocked. Freeze makes the bitmap immutable.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage? Preview(string path)
    {
        if (!System.IO.File.Exists(path)) return null;
        using var stream = System.IO.File.OpenRead(path);
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Set only when an Execute action and the refresh after it both complete. Callers read it
    /// after awaiting Execute to decide whether to replace the status text with a success message.
    /// </summary>
    private bool _lastActionSucceeded;
    /// <summary>
    /// Reentrancy guard for Execute and several handlers; it prevents a second click from starting
    /// another save while one is still running.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Reselects the given id, or else the current selection. If that id is gone, it falls back to
    /// the first role. With no roles, Selected becomes null and the detail pane is cleared.
    /// </summary>
    private void Refresh(string? id = null)
    {
        id ??= Selected?.Id;
        RoleList.ItemsSource = CharacterLibraryService.Roles(project).Select(r =>
            new RoleItem(JsonValues.Text(r, "id"), JsonValues.Text(r, "name"), r)).ToArray();
        RoleList.SelectedItem = RoleList.Items.OfType<RoleItem>().FirstOrDefault(r => r.Id == id)
            ?? RoleList.Items.OfType<RoleItem>().FirstOrDefault();
        // Overwrites any earlier status, which is why callers set their own success message only
        // after Execute has returned.
        StatusText.Text = $"{RoleList.Items.Count} Rollen im Projekt. Gespeicherte Bilder werden auf Prüfsummen geprüft.";
        UpdateSelectedRole();
    }

    private void SelectRole(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateSelectedRole();

    private void UpdateSelectedRole()
    {
        // XAML event handlers run while components are constructed. Guard every
        // control so selection changes during InitializeComponent cannot throw.
        if (PrimaryImage is null || DetailList is null || DetailPreview is null || RoleTypeBox is null) return;
        if (Selected is not { } role)
        {
            PrimaryImage.Source = null;
            DetailList.ItemsSource = null;
            DetailPreview.Source = null;
            IdentityRulesBox.Text = "";
            AllowMicrophoneBox.IsChecked = true;
            ForbiddenPropsBox.Text = "";
            RoleCaption.Text = "Eine Rolle auswählen oder aus einem Foto erstellen.";
            HeightCmBox.Text = "";
            return;
        }
        try
        {
            // Runs before any field is filled. If it throws, the catch shows the message and
            // clears the images, and the editor fields keep their previous values.
            CharacterLibraryService.Validate(project, role.Data);
            PrimaryImage.Source = Preview(project.Resolve(JsonValues.Text(role.Data, "primary")));
            RoleTypeBox.SelectedValue = RoleKind.Of(role.Data);
            IdentityRulesBox.Text = RoleKind.Rules(role.Data);
            // A missing microphone_allowed flag defaults to allowed for every role except one
            // named "ZalroNex_trans" (compared without case). A flag that is present is always
            // used as stored.
            AllowMicrophoneBox.IsChecked = role.Data["microphone_allowed"] is null
                ? !role.Name.Equals("ZalroNex_trans", StringComparison.OrdinalIgnoreCase)
                : JsonValues.Flag(role.Data, "microphone_allowed", true);
            ForbiddenPropsBox.Text = JsonValues.Text(role.Data, "forbidden_props");
            // Heights of zero or below show as an empty box. Positive values are formatted with
            // German decimals, so 172.5 displays as "172,5" and 50 as "50".
            HeightCmBox.Text = JsonValues.Number(role.Data, "height_cm") > 0
                ? JsonValues.Number(role.Data, "height_cm").ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))
                : "";
            // Only review_status "entwurf" counts as a draft; any other value, including a missing
            // one, is captioned as an approved primary image.
            RoleCaption.Text = $"{role.Name} · {RoleKind.Label(role.Data)}" +
                (JsonValues.Text(role.Data, "review_status") == "entwurf"
                    ? " · ENTWURF: Bitte Bild prüfen und freigeben\n"
                    : " · freigegebenes Hauptbild\n") +
                $"{CharacterLibraryService.Details(role.Data).Count} Zusatzbilder gespeichert · " +
                "Szenenbild-Vorbereitung: bis zu drei Referenzansichten pro Rolle (Hauptbild, Ganzkörper, passende Details).";
            // Each description is purpose and view, plus the expression only when the purpose is
            // "expression", for example "expression · Vorne · Neutral".
            DetailList.ItemsSource = CharacterLibraryService.Details(role.Data).Select(d =>
                new DetailItem(JsonValues.Text(d, "id"), project.Resolve(JsonValues.Text(d, "image")),
                    $"{JsonValues.Text(d, "purpose")} · {JsonValues.Text(d, "view")}" +
                    (JsonValues.Text(d, "purpose") == "expression" ? $" · {JsonValues.Text(d, "expression")}" : ""))).ToArray();
            // Selecting the first detail triggers SelectDetail, which loads its preview; -1 clears
            // the selection on an empty list.
            DetailList.SelectedIndex = DetailList.Items.Count > 0 ? 0 : -1;
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            PrimaryImage.Source = null;
            DetailList.ItemsSource = null;
            DetailPreview.Source = null;
        }
    }

    /// <summary>
    /// Does nothing if another action is already running. Failures only put their message in the
    /// status line, and _lastActionSucceeded stays false. The finally block always re-enables the
    /// commands and clears busy, even after cancellation.
    /// </summary>
    private async Task Execute(Func<Task> action)
    {
        if (busy) return;
        busy = true; _lastActionSucceeded = false;
        Commands.IsEnabled = false;
        StatusText.Text = "Änderungen werden gespeichert …";
        // Refresh runs only after the action succeeds, so a failed save leaves the list and the
        // selection as they were.
        try { await action(); Refresh(); _lastActionSucceeded = true; }
        catch (OperationCanceledException) { StatusText.Text = "Vorgang abgebrochen."; }
        catch (Exception error) { StatusText.Text = error.Message; }
        finally { Commands.IsEnabled = true; busy = false; }
    }

    /// <summary>
    /// Opens a modal gallery with the primary image first and every detail after it. Missing files
    /// appear as empty tiles because Preview returns null.
    /// </summary>
    private void ShowRoleImages(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) { StatusText.Text = "Bitte zuerst eine Rolle auswählen."; return; }
        try
        {
            CharacterLibraryService.Validate(project, role.Data);
            var images = new List<(string Path, string Caption)>
            {
                (project.Resolve(JsonValues.Text(role.Data, "primary")),
                 RoleKind.IsObject(role.Data) ? "HAUPTBILD · Sachreferenz" : "HAUPTBILD · Gesicht und Identität")
            };
            images.AddRange(CharacterLibraryService.Details(role.Data).Select(detail =>
                (project.Resolve(JsonValues.Text(detail, "image")),
                 $"{JsonValues.Text(detail, "purpose")} · {JsonValues.Text(detail, "view")} · {JsonValues.Text(detail, "expression")}")));
            var window = new System.Windows.Window
            {
                Title = $"{role.Name} – alle {images.Count} Referenzbilder",
                Owner = this,
                Width = 980,
                Height = 720,
                MinWidth = 600,
                MinHeight = 420,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Background = System.Windows.Media.Brushes.White
            };
            var panel = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(12) };
            foreach (var (path, caption) in images)
            {
                var item = new System.Windows.Controls.StackPanel { Width = 213, Margin = new System.Windows.Thickness(7) };
                item.Children.Add(new System.Windows.Controls.Image
                {
                    Source = Preview(path),
                    Width = 205,
                    Height = 190,
                    Stretch = System.Windows.Media.Stretch.Uniform
                });
                item.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = caption,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new System.Windows.Thickness(3)
                });
                panel.Children.Add(item);
            }
            // With horizontal scrolling disabled, the wrap panel takes the window's width, so the
            // 213-pixel tiles wrap into rows and only scroll vertically.
            window.Content = new System.Windows.Controls.ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
            };
            window.ShowDialog();
        }
        catch (Exception error) { StatusText.Text = $"Bilder konnten nicht angezeigt werden: {error.Message}"; }
    }

    /// <summary>
    /// Any failure while loading the file, such as an unreadable image, clears the preview instead
    /// of surfacing an error.
    /// </summary>
    private void SelectDetail(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DetailPreview is null) return;
        try { DetailPreview.Source = DetailList.SelectedItem is DetailItem item ? Preview(item.Image) : null; }
        catch { DetailPreview.Source = null; }
    }

    /// <summary>
    /// Runs as a tunnelling PreviewKeyDown on the whole window. Ctrl+V adds a detail image and
    /// Ctrl+Shift+V replaces the primary image.
    /// </summary>
    private void PasteShortcut(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.V
            || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
        // Leaves Ctrl+V alone in text and password fields, so normal text pasting into the rule
        // and prop boxes still works.
        if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase
            or System.Windows.Controls.PasswordBox) return;
        e.Handled = true;
        if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0) PastePrimary(this, new());
        else PasteDetail(this, new());
    }

    /// <summary>
    /// Prefers bitmap data over copied files. The flag tells the caller whether the returned path
    /// is a temporary file it must delete; a path taken from the file list belongs to the user and
    /// must never be deleted.
    /// </summary>
    private static (string Path, bool OwnsTemporaryFile) ImageFromClipboard()
    {
        if (System.Windows.Clipboard.ContainsImage())
        {
            var image = System.Windows.Clipboard.GetImage()
                ?? throw new System.IO.InvalidDataException("Kein lesbares Bild in der Zwischenablage.");
            // Both sides must lie within 64–8192 pixels, so a 50×1000 image is rejected before
            // anything is written to disk.
            if (image.PixelWidth is < 64 or > 8192 || image.PixelHeight is < 64 or > 8192)
                throw new System.IO.InvalidDataException("Bildauflösung muss zwischen 64 und 8192 Pixeln liegen.");
            // A fresh GUID in the name keeps concurrent or repeated pastes from overwriting each
            // other's temporary files.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                $"DravaFen_Clipboard_{Guid.NewGuid():N}.png");
            try
            {
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                using (var stream = System.IO.File.Create(path)) encoder.Save(stream);
                return (path, true);
            }
            catch
            {
                // Removes a partly written PNG before rethrowing, because the caller never
                // receives the path in that case and cannot clean it up.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                throw;
            }
        }
        if (System.Windows.Clipboard.ContainsFileDropList())
        {
            var extensions = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" };
            // Takes the first copied file that exists and has a listed image extension, compared
            // in lower case so that "Foto.JPG" qualifies. Other files in the list are ignored.
            var path = System.Windows.Clipboard.GetFileDropList()
                .Cast<string>()
                .FirstOrDefault(p => System.IO.File.Exists(p) && extensions.Contains(
                    System.IO.Path.GetExtension(p).ToLowerInvariant()));
            if (path is not null) return (path, false);
        }
        throw new System.IO.InvalidDataException("Keine Bilddaten in der Zwischenablage. Bitte das Bild kopieren, nicht nur den Link.");
    }

    /// <summary>
    /// Swallows IO and permission errors, so a failed deletion never hides the outcome of the save
    /// that came before it.
    /// </summary>
    private static void CleanupClipboardFile(string path)
    {
        try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private async void PastePrimary(object sender, System.Windows.RoutedEventArgs e)
    {
        // Checks busy before the confirmation dialog, so the user is not asked about a paste that
        // Execute would drop.
        if (busy || Selected is not { } role) { StatusText.Text = "Bitte zuerst eine Rolle auswählen."; return; }
        if (System.Windows.MessageBox.Show(this, $"Hauptbild von '{role.Name}' durch das kopierte Bild ersetzen?\nDie Rolle muss danach erneut freigegeben werden.",
            "Hauptbild aus Zwischenablage", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        await PasteClipboardAsync(path => service.ReplacePrimaryAsync(project, role.Id, path, token),
            $"Hauptbild für '{role.Name}' ersetzt. Bitte prüfen und erneut freigeben.");
    }

    private async void PasteDetail(object sender, System.Windows.RoutedEventArgs e)
    {
        if (busy || Selected is not { } role) { StatusText.Text = "Bitte zuerst eine Rolle auswählen."; return; }
        if (CategoryBox.SelectedItem is not Category category) return;
        var view = ViewBox.SelectedItem as string ?? "Vorne";
        var expression = ExpressionBox.SelectedItem as string ?? "Neutral";
        // Null means the style-variant category was chosen without a named active style;
        // DetailPurpose has already written the reason to the status line.
        var purpose = DetailPurpose(category);
        if (purpose is null) return;
        await PasteClipboardAsync(path => service.AddDetailAsync(project, role.Id, path, purpose, view, expression, token),
            $"Zusatzbild für '{role.Name}' gespeichert: {category}, {view}, {expression}.");
    }

    /// <summary>
    /// Clipboard errors are reported before Execute, so the command bar is never disabled for them.
    /// The finally block deletes the temporary file only after the awaited save has finished with
    /// it.
    /// </summary>
    private async Task PasteClipboardAsync(Func<string, Task> save, string message)
    {
        (string Path, bool OwnsTemporaryFile) copied;
        try { copied = ImageFromClipboard(); }
        catch (Exception error) { StatusText.Text = error.Message; return; }
        try
        {
            await Execute(() => save(copied.Path));
            if (_lastActionSucceeded) StatusText.Text = message;
        }
        finally { if (copied.OwnsTemporaryFile) CleanupClipboardFile(copied.Path); }
    }

    private async void SaveRoleType(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role || RoleTypeBox.SelectedValue is not string type) return;
        await Execute(() => service.UpdateTypeAsync(project, role.Id, type, token));
        if (_lastActionSucceeded) StatusText.Text = $"Rollentyp für '{role.Name}' gespeichert.";
    }

    private async void SaveHeight(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role)
        {
            StatusText.Text = "Bitte zuerst eine Rolle auswählen."; return;
        }
        var raw = HeightCmBox.Text.Trim();
        // Tries the user's culture first and then the invariant culture with commas turned into
        // points. This way "130,5" and "130.5" both give 130.5 under German or English settings.
        // An empty box parses as 0, which clears the fixed height.
        if (!(double.TryParse(raw.Length == 0 ? "0" : raw,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var height)
              || double.TryParse(raw.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out height)))
        {
            StatusText.Text = "Bitte eine Zahl in Zentimetern eingeben (z. B. 50 oder 130)."; return;
        }
        await Execute(() => service.UpdateHeightAsync(project, role.Id, height, token));
        if (_lastActionSucceeded)
            StatusText.Text = height == 0
                ? $"Feste Körpergröße gelöscht: {role.Name}"
                : $"{role.Name}: {height:0.#} cm für künftige Szenen gespeichert.";
    }

    private async void AddRole(object sender, System.Windows.RoutedEventArgs e)
    {
        if (busy) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Hauptbild für neue Rolle",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Pre-fills the name dialog with the file name minus its extension, so "Hund.png" suggests
        // "Hund".
        var initialName = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
        var nameDialog = new RoleNameDialog(initialName) { Owner = this };
        if (nameDialog.ShowDialog() != true) return;
        await Execute(async () =>
        {
            var role = await service.AddRoleAsync(project, nameDialog.RoleName, dialog.FileName, token);
            // Selects the newly created role inside the action; the Refresh that Execute runs next
            // keeps it, because it reuses the current selection.
            Refresh(JsonValues.Text(role, "id"));
        });
        // Failures get a message box as well as the status line, since a failed role creation
        // would otherwise be easy to miss.
        if (_lastActionSucceeded) StatusText.Text = $"Rolle '{nameDialog.RoleName}' angelegt und gespeichert.";
        else System.Windows.MessageBox.Show(this, StatusText.Text, "Rolle konnte nicht angelegt werden",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }

    private async void ImportPackage(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Rollenpaket mit rollen.json auswählen",
            Filter = "DravaFen-Rollenpakete|*.zip"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Captured by the lambda; it stays null when the import throws, and Execute's error text
        // then remains in the status line.
        CharacterLibraryService.RolePackageImportResult? result = null;
        await Execute(async () =>
        {
            result = await service.ImportRolePackageAsync(project, dialog.FileName, token);
        });
        if (result is not null) StatusText.Text = result.Summary;
    }

    /// <summary>
    /// A null roleId exports every role, and an id exports just that role. The service returns the
    /// number of roles written, which is shown in the success message.
    /// </summary>
    private async Task ExportRolesAsync(string? roleId)
    {
        if (busy) return;
        // Checked before the save dialog opens, so no empty package file is offered or created.
        if (CharacterLibraryService.Roles(project).Count == 0)
        {
            StatusText.Text = "Noch keine Rollen zum Exportieren vorhanden.";
            return;
        }
        var fileName = roleId is null ? "DravaFen_Alle_Rollen.zip" : "DravaFen_Einzelrolle.zip";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = roleId is null ? "Gesamte Rollenbibliothek exportieren" : "Ausgewählte Rolle exportieren",
            Filter = "DravaFen-Rollenpaket|*.zip", DefaultExt = ".zip",
            AddExtension = true, OverwritePrompt = true, FileName = fileName
        };
        if (dialog.ShowDialog(this) != true) return;
        var count = 0;
        await Execute(async () =>
        {
            count = await service.ExportRolePackageAsync(project, dialog.FileName, roleId, token);
        });
        if (_lastActionSucceeded)
            StatusText.Text = $"{count} Rolle(n) vollständig exportiert: {dialog.FileName}";
    }

    private async void ExportAllRoles(object sender, System.Windows.RoutedEventArgs e)
        => await ExportRolesAsync(null);

    private async void ExportSelectedRole(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role)
        {
            StatusText.Text = "Bitte zuerst eine Rolle auswählen."; return;
        }
        await ExportRolesAsync(role.Id);
    }

    private async void ReplacePrimary(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Neues Hauptbild wählen (danach erneut freigeben)",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        await Execute(() => service.ReplacePrimaryAsync(project, role.Id, dialog.FileName, token));
        if (_lastActionSucceeded) StatusText.Text = $"Hauptbild für '{role.Name}' ersetzt. Bitte Referenz prüfen und freigeben.";
    }

    private async void ApproveRole(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        if (System.Windows.MessageBox.Show(this, $"Gesicht, Hände, Kleidung und Rolle '{role.Name}' sorgfältig geprüft?\n" +
            "Die Rolle wird erst nach deiner Freigabe für die Renderplätze zugelassen.",
            "Rollenbild bestätigen", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        await Execute(() => service.ApproveAsync(project, role.Id, token));
        if (_lastActionSucceeded) StatusText.Text = $"'{role.Name}' ist freigegeben.";
    }

    /// <summary>
    /// Every category except style_variant is stored under its own Id. For style_variant, an active
    /// look_mode X becomes the purpose "style_variant:X", but only when VisualStyle confirms a
    /// named style. Otherwise it returns null and sets the status line.
    /// </summary>
    private string? DetailPurpose(Category category)
    {
        if (category.Id != "style_variant") return category.Id;
        var active = JsonValues.Text(project.Data, "look_mode");
        if (VisualStyle.HasNamedStyle(project, active)) return $"style_variant:{active}";
        StatusText.Text = "Bitte im Projekt zuerst einen benannten Bildstil auswählen.";
        return null;
    }

    private async void AddImages(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        // Resolves the purpose before the file dialog opens, so a missing style is reported
        // without the user picking files first.
        if (CategoryBox.SelectedItem is not Category category || DetailPurpose(category) is not { } purpose) return;
        var view = ViewBox.SelectedItem as string ?? "Vorne";
        var expression = ExpressionBox.SelectedItem as string ?? "Neutral";
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Zusätzliche Ansichten auswählen",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        await Execute(async () =>
        {
            // All chosen files share one purpose, view and expression. They are added one after
            // another, and the first failure ends the loop after the earlier files have already
            // been passed to the service.
            foreach (var path in dialog.FileNames)
                await service.AddDetailAsync(project, role.Id, path, purpose, view, expression, token);
        });
    }

    private async void SaveProps(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        var allowed = AllowMicrophoneBox.IsChecked == true;
        var forbidden = ForbiddenPropsBox.Text;
        await Execute(() => service.UpdatePropsAsync(project, role.Id, allowed, forbidden, token));
        if (_lastActionSucceeded) StatusText.Text = $"Requisitenregeln für '{role.Name}' gespeichert.";
    }

    private async void SaveRules(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        var rules = IdentityRulesBox.Text;
        await Execute(() => service.UpdateRulesAsync(project, role.Id, rules, token));
        if (_lastActionSucceeded) StatusText.Text = $"Feste Merkmale für '{role.Name}' gespeichert.";
    }

    private async void RemoveDetail(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role || DetailList.SelectedItem is not DetailItem detail) return;
        if (System.Windows.MessageBox.Show(this, "Zusatzansicht aus der Rollenbibliothek entfernen?",
            "Referenz entfernen", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        await Execute(() => service.RemoveDetailAsync(project, role.Id, detail.Id, token));
    }

    private async void RemoveRole(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected is not { } role) return;
        if (System.Windows.MessageBox.Show(this, $"Rolle '{role.Name}' aus der Bibliothek entfernen? " +
            "Bereits erzeugte Dateien bleiben erhalten.",
            "Rolle entfernen", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        await Execute(() => service.RemoveRoleAsync(project, role.Id, token));
    }

    /// <summary>
    /// Refuses object-type roles and drafts before asking for confirmation. Only approved
    /// person-like roles reach AssignSlotAsync for slot 1 or 2.
    /// </summary>
    private async Task Assign(int slot)
    {
        if (Selected is not { } role) return;
        if (RoleKind.IsObject(role.Data))
        {
            StatusText.Text = "Fahrzeuge und Gegenstände als Sachreferenz im Segment verwenden, nicht als Figur 1/2."; return;
        }
        // The same "entwurf" test as in the caption; any other review status is treated as
        // approved.
        if (JsonValues.Text(role.Data, "review_status") == "entwurf")
        {
            System.Windows.MessageBox.Show(this, "Diese Rolle ist noch ein Entwurf. Bitte zuerst die Bilder prüfen und die Rolle freigeben.",
                "Rolle noch nicht freigegeben", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (System.Windows.MessageBox.Show(this, $"'{role.Name}' als Figur {slot} laden? Das bisherige Originalbild und dessen Rollenfreigaben werden für diesen Platz zurückgesetzt. Bestehende Renderdateien bleiben erhalten.",
            "Rolle zuweisen", System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        await Execute(async () =>
        {
            await service.AssignSlotAsync(project, role.Id, slot, token);
        });
        if (_lastActionSucceeded) StatusText.Text = $"'{role.Name}' wurde Figur {slot} zugewiesen.";
    }

    private async void AssignOne(object sender, System.Windows.RoutedEventArgs e) => await Assign(1);
    private async void AssignTwo(object sender, System.Windows.RoutedEventArgs e) => await Assign(2);
    private void CloseWindow(object sender, System.Windows.RoutedEventArgs e) => Close();

    /// <summary>
    /// Name is the property the role list shows through DisplayMemberPath; Data is the live
    /// JsonObject from the project, not a copy made here.
    /// </summary>
    private sealed record RoleItem(string Id, string Name, System.Text.Json.Nodes.JsonObject Data);
    /// <summary>
    /// Image holds the already resolved path. Description is the text the detail list shows through
    /// DisplayMemberPath.
    /// </summary>
    private sealed record DetailItem(string Id, string Image, string Description);
    private sealed record Category(string Id, string Name)
    {
        /// <summary>
        /// Returns the German label, which combo boxes display and the paste-success message
        /// interpolates instead of the Id.
        /// </summary>
        public override string ToString() => Name;
    }
}
