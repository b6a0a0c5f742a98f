namespace InvExport;

public class TokenInfo
{
  public string Token;   // without braces
  public string Group;
  public string Hint;
  public string Label;
}

public static class TokenCatalog
{
  private static readonly (string Token, string Group, string Hint)[] Fixed =
  {
    ("PartNumber", "Basic", "Part Number iProperty (falls back to file name)"),
    ("FileName", "Basic", "File name without extension"),
    ("Description", "Basic", "Description iProperty"),
    ("Revision", "Basic", "Revision Number iProperty"),
    ("Material", "Basic", "Material"),
    ("Qty", "Basic", "Quantity × Sets"),
    ("UnitQty", "Basic", "Quantity in the assembly"),
    ("Member", "Basic", "iPart member name"),
    ("Job", "Basic", "Job number from the toolbar"),
    ("Date", "Basic", "Today, yyyy-MM-dd"),
    ("Type", "Basic", "Part / Sheet metal / Assembly / iPart member"),
    ("Factory", "Basic", "iPart factory name"),
    ("DxfFile", "Exported files", "Name of the exported DXF / DWG (parts list)"),
    ("DxfPath", "Exported files", "Full path of the exported DXF / DWG"),
    ("PdfFile", "Exported files", "Name of the exported PDF"),
    ("StepFile", "Exported files", "Name of the exported STEP"),
    ("FlatStepFile", "Exported files", "Name of the exported flat STEP"),
    ("Files", "Exported files", "All exported file names"),
    ("DrawingFile", "Exported files", "Drawing file name"),
    ("FullPath", "Exported files", "Full path of the model"),
    ("Folder", "Exported files", "Folder of the model"),
    ("Thickness}{ThicknessUnit", "Sheet metal", "Thickness with its unit, e.g. 0.062in"),
    ("Thickness", "Sheet metal", "Thickness in the part's own units (Thickness parameter)"),
    ("ThicknessUnit", "Sheet metal", "Unit of the Thickness parameter: in / mm"),
    ("Thickness_mm", "Sheet metal", "Thickness always in mm"),
    ("Thickness_in", "Sheet metal", "Thickness always in inches"),
    ("Size}{FlatUnit", "Sheet metal", "Flat size with unit, e.g. 3x3in"),
    ("Size", "Sheet metal", "Flat size L x W (part units)"),
    ("Length", "Sheet metal", "Flat length (part units)"),
    ("Width", "Sheet metal", "Flat width (part units)"),
    ("FlatUnit", "Sheet metal", "Length unit of the part"),
    ("Length_mm", "Sheet metal", "Flat length in mm"),
    ("Width_mm", "Sheet metal", "Flat width in mm"),
    ("Length_in", "Sheet metal", "Flat length in inches"),
    ("Width_in", "Sheet metal", "Flat width in inches"),
  };

  private static readonly string[] CommonBuiltins =
  {
    "Stock Number", "Project", "Vendor", "Designer", "Engineer", "Cost Center",
    "Title", "Subject", "Author", "Company", "Category", "Keywords", "Comments",
  };

  public static List<TokenInfo> Build(CollectResult data)
  {
    var list = Fixed.Select(f => new TokenInfo
    {
      Token = f.Token, Group = f.Group, Hint = f.Hint,
      Label = f.Token.Contains("}{") ? f.Token.Split("}{")[0] + " + unit" : null,
    }).ToList();

    var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      { "Part Number", "Description", "Revision Number", "Material", "Thickness", "Part Icon", "Thumbnail" };
    IEnumerable<string> builtins = data != null && data.BuiltinProps.Count > 0 ? data.BuiltinProps : CommonBuiltins;
    foreach (var p in builtins.Where(p => !skip.Contains(p) && !p.StartsWith("_")).OrderBy(p => p))
      list.Add(new TokenInfo { Token = "Prop:" + p, Group = "iProperties", Hint = "Built-in iProperty" });

    if (data != null)
    {
      foreach (var p in data.CustomProps.OrderBy(p => p))
        list.Add(new TokenInfo { Token = "Prop:" + p, Group = "Custom iProperties", Hint = "Custom iProperty" });
      foreach (var p in data.ParamNames.OrderBy(p => p))
        list.Add(new TokenInfo { Token = "Param:" + p, Group = "Parameters", Hint = "User parameter" });
      foreach (var p in data.IPartColumns)
        list.Add(new TokenInfo { Token = "Param:" + p, Group = "iPart columns", Hint = "iPart table column" });
    }
    return list;
  }
}
