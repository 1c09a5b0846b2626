namespace DravaFen.Desktop;

/// <summary>Bearbeitbare Zeile der Sicherungsquellen; wird im Sicherungsprofil als JSON gespeichert.</summary>
public sealed class BackupSourceRow
{
    public string Path { get; set; } = "";
    public string Label { get; set; } = "";
    public string Tag { get; set; } = "data";
    public bool Use { get; set; }
}
