/*
 * Describes a tag preset: up to two logos, an optional border with text, a divider line and main
 * and secondary text, each with position, size and colour settings. The preset is serialized to
 * JSON, but the properties marked JsonIgnore hold resolved paths and are left out. Import results
 * and a missing-logo exception complete the model.
 */
using System.Text.Json.Serialization;
using Image2PDFPro.Core.Tags;

namespace Image2PDFPro.Core.Models;

public sealed class TagPreset
{
    /// <summary>
    /// Each new instance gets a fresh 32-character hex id with no hyphens. When a preset is
    /// deserialized and the JSON contains an Id, that stored Id replaces the fresh one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "New Tag";

    public bool OverallEnabled { get; set; } = true;

    public string? LogoFileName { get; set; }

    /// <summary>
    /// Only the file names are serialized; after loading, LogoPath, SecondaryLogoPath and
    /// StorageDirectory stay null until something sets them.
    /// </summary>
    [JsonIgnore]
    public string? LogoPath { get; set; }

    [JsonIgnore]
    public string? StorageDirectory { get; set; }

    /// <summary>
    /// With no initializer this starts at TagPosition's zero value, whereas the secondary logo
    /// starts at TopRight.
    /// </summary>
    public TagPosition LogoPosition { get; set; }

    public bool SecondaryLogoEnabled { get; set; } = true;

    public bool TextEnabled { get; set; } = true;

    public double LogoWidthPercent { get; set; } = 18;

    public double LogoMaxHeightPercent { get; set; } = 18;

    public double LeftMarginPercent { get; set; } = 1;

    public double TopMarginPercent { get; set; } = 1;

    public string? SecondaryLogoFileName { get; set; }

    [JsonIgnore]
    public string? SecondaryLogoPath { get; set; }

    public TagPosition SecondaryLogoPosition { get; set; } = TagPosition.TopRight;

    public double SecondaryLogoWidthPercent { get; set; } = 18;

    public double SecondaryLogoMaxHeightPercent { get; set; } = 18;

    public double SecondaryLogoLeftMarginPercent { get; set; } = 1;

    public double SecondaryLogoTopMarginPercent { get; set; } = 1;

    public double SafeMarginPercent { get; set; } = 2.5;

    public bool ShowBorder { get; set; }

    public TagBorderStyle BorderStyle { get; set; } = TagBorderStyle.ElegantDouble;

    /// <summary>
    /// Colours are plain strings such as "#FFFFFF"; nothing here checks their format.
    /// </summary>
    public string BorderColor { get; set; } = "#FFFFFF";

    public string BorderAccentColor { get; set; } = "#D4AF37";

    public double BorderThickness { get; set; } = 3;

    public double BorderInsetPercent { get; set; } = 3.5;

    public string BorderText { get; set; } = string.Empty;

    public TagBorderTextPosition BorderTextPosition { get; set; } = TagBorderTextPosition.BottomHorizontal;

    public double BorderTextFontSize { get; set; } = 18;

    public string BorderTextColor { get; set; } = "#FFFFFF";

    public bool BorderTextBold { get; set; } = true;

    public bool ShowDividerLine { get; set; } = true;

    public double DividerPositionPercent { get; set; } = 78;

    public double DividerThickness { get; set; } = 2;

    public double DividerMarginPercent { get; set; } = 5;

    public string DividerColor { get; set; } = "#FFFFFF";

    public string MainText { get; set; } = string.Empty;

    public string SecondaryText { get; set; } = string.Empty;

    public double FontSize { get; set; } = 34;

    public double SecondaryFontSize { get; set; } = 22.5;

    public string FontFamilyId { get; set; } = TagFontCatalog.DefaultFontId;

    public bool Bold { get; set; } = true;

    public TagTextAlignment TextAlignment { get; set; } = TagTextAlignment.Center;

    public TagPosition TextPosition { get; set; } = TagPosition.BottomCenter;

    public string TextColor { get; set; } = "#FFFFFF";

    /// <summary>
    /// Set once at construction; Clone copies it rather than taking a new time.
    /// </summary>
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    public override string ToString() => Name;

    /// <summary>
    /// Copies every property, including Id and the non-serialized paths, so the copy stands for the
    /// same preset. All members are value types or immutable strings, so changing the copy never
    /// changes the original.
    /// </summary>
    public TagPreset Clone() => new()
    {
        Id = Id,
        Name = Name,
        OverallEnabled = OverallEnabled,
        LogoFileName = LogoFileName,
        LogoPath = LogoPath,
        SecondaryLogoEnabled = SecondaryLogoEnabled,
        TextEnabled = TextEnabled,
        StorageDirectory = StorageDirectory,
        LogoPosition = LogoPosition,
        LogoWidthPercent = LogoWidthPercent,
        LogoMaxHeightPercent = LogoMaxHeightPercent,
        LeftMarginPercent = LeftMarginPercent,
        TopMarginPercent = TopMarginPercent,
        SecondaryLogoFileName = SecondaryLogoFileName,
        SecondaryLogoPath = SecondaryLogoPath,
        SecondaryLogoPosition = SecondaryLogoPosition,
        SecondaryLogoWidthPercent = SecondaryLogoWidthPercent,
        SecondaryLogoMaxHeightPercent = SecondaryLogoMaxHeightPercent,
        SecondaryLogoLeftMarginPercent = SecondaryLogoLeftMarginPercent,
        SecondaryLogoTopMarginPercent = SecondaryLogoTopMarginPercent,
        SafeMarginPercent = SafeMarginPercent,
        ShowBorder = ShowBorder,
        BorderStyle = BorderStyle,
        BorderColor = BorderColor,
        BorderAccentColor = BorderAccentColor,
        BorderThickness = BorderThickness,
        BorderInsetPercent = BorderInsetPercent,
        BorderText = BorderText,
        BorderTextPosition = BorderTextPosition,
        BorderTextFontSize = BorderTextFontSize,
        BorderTextColor = BorderTextColor,
        BorderTextBold = BorderTextBold,
        ShowDividerLine = ShowDividerLine,
        DividerPositionPercent = DividerPositionPercent,
        DividerThickness = DividerThickness,
        DividerMarginPercent = DividerMarginPercent,
        DividerColor = DividerColor,
        MainText = MainText,
        SecondaryText = SecondaryText,
        FontSize = FontSize,
        SecondaryFontSize = SecondaryFontSize,
        FontFamilyId = FontFamilyId,
        Bold = Bold,
        TextAlignment = TextAlignment,
        TextPosition = TextPosition,
        TextColor = TextColor,
        UpdatedUtc = UpdatedUtc
    };
}

/// <summary>
/// Counts from a tag package import: presets added, presets that replaced existing ones, and
/// presets stored under a changed name.
/// </summary>
public sealed record TagPackageImportResult(int ImportedCount, int UpdatedCount, int RenamedCount);

/// <summary>
/// Derives from IOException, so handlers for IOException catch it too; Slot says which logo is
/// missing and defaults to the primary one.
/// </summary>
public sealed class TagAssetMissingException(string message, TagPreset preset, TagLogoSlot slot = TagLogoSlot.Primary) : IOException(message)
{
    public TagPreset Preset { get; } = preset;

    public TagLogoSlot Slot { get; } = slot;
}
