/// <summary>
/// Mutable data holder with no validation or defaults; every property starts null until set.
/// </summary>
public sealed class OrbitEmulator
{
    public string id { get; set; }
    public string name { get; set; }
    public string[] systems { get; set; }
    public string package { get; set; }
    public string sha256 { get; set; }
    public string executable { get; set; }
}
