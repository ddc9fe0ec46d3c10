/*
 * Checks that every theme resource key the UI references exists, because a missing key only fails
 * when that page opens. It reads the x:Key names from the theme dictionaries and requires
 * Light.xaml and Dark.xaml to define the same set. It then scans every source file under src for
 * references and fails with the keys that neither the themes nor Styles.xaml define.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RalveMex.Tests;

/// 界面用到的每个资源键都要在主题字典里：少一个，那一页打开时就抛异常（这台机器跑不了 WPF，只能这样查）。
public sealed class ResourceKeyTests
{
    /// <summary>
    /// Here() yields this file's path at compile time. Three ".." steps go from the file up through
    /// tests/RalveMex.Tests and tests to the repository root, which holds src.
    /// </summary>
    static readonly string Src = Path.GetFullPath(Path.Combine(Here(), "..", "..", "..", "src"));

    static string Here([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    /// <summary>
    /// Takes only the x:Key of each top-level element. Elements without a key give null and OfType
    /// drops them.
    /// </summary>
    static HashSet<string> Keys(string file)
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        return XDocument.Load(Path.Combine(Src, "Theme", file)).Root!.Elements()
            .Select(e => (string?)e.Attribute(x + "Key")).OfType<string>().ToHashSet();
    }

    [Fact]
    public void Every_key_the_code_uses_is_defined_in_both_themes()
    {
        var light = Keys("Light.xaml");
        // Compares the sorted key lists, so a key present in only one theme fails the test.
        Assert.Equal(light.Order(), Keys("Dark.xaml").Order());
        var defined = light.Union(Keys("Styles.xaml")).ToHashSet();

        var used = new SortedSet<string>();
        // Skips files under obj so that build output is not scanned.
        foreach (var f in Directory.EnumerateFiles(Src, "*.*", SearchOption.AllDirectories).Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
        {
            var text = File.ReadAllText(f);
            if (f.EndsWith(".xaml"))
                used.UnionWith(Regex.Matches(text, @"\{(?:Static|Dynamic)Resource (\w+)\}").Select(m => m.Groups[1].Value));
            else if (f.EndsWith(".cs"))
            {
                // C# references are string literals passed as the second argument of
                // SetResourceReference or to FindResource.
                used.UnionWith(Regex.Matches(text, @"(?:SetResourceReference\([^,]+,|FindResource\()\s*""(\w+)""").Select(m => m.Groups[1].Value));
                // 经辅助方法传递的键（ProtectUi 的颜色、ProtectTile 的图标、按钮样式、DeviceUi.IconKey 的结果）。
                used.UnionWith(Regex.Matches(text, @"""(Ic[A-Z]\w+|\w+Brush|\w+Button|ListRow)""").Select(m => m.Groups[1].Value));
            }
        }
        // Any used key that is not defined stays in the set and is shown in the failure.
        Assert.Empty(used.Except(defined));
    }
}
