/*
 * Supplies the metadata Grasshopper reads to identify this plugin, namely its name, description,
 * shared icon, fixed Id, author and a version read from the assembly attributes.
 */
using System;
using System.Reflection;
using System.Drawing;
using Grasshopper.Kernel;

namespace BetterGhPanel;

public sealed class BetterGhPanelInfo : GH_AssemblyInfo
{
    public override string Name => "better-gh-panel";
    public override string Description => "Fast tree inspection, filtering, sorting and statistics for Grasshopper.";
    /// <summary>
    /// The same shared bitmap as the component icon; see PanelIcon.Create.
    /// </summary>
    public override Bitmap Icon => PanelIcon.Create();
    public override Guid Id => new("C7C9B948-DDA8-4729-90EA-71EB09C1A0B2");
    public override string AuthorName => "Example Author";
    public override string AuthorContact => "https://panel-author.example/better-gh-panel";
    /// <summary>
    /// Drops any '+' suffix, so "1.2.0+abc" yields "1.2.0"; "0.1.0" is used only when the attribute
    /// is absent.
    /// </summary>
    public override string AssemblyVersion =>
        typeof(BetterGhPanelInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.1.0";
}
