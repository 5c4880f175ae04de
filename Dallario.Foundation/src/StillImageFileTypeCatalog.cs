/*
 * Holds a fixed table of still-image file types, each with its extensions, a support state and
 * separate import and association flags, and answers lookups against it. A case-insensitive
 * extension index is built once from the table, so a file path resolves to its definition through
 * its extension. Filtered views and the open-file dialog filter string are all derived from the
 * same table, so the table's order flows through to them. All state is static and built at type
 * initialization, so no call order is required.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace Dallario;

public sealed record StillImageFileTypeDefinition(
  string Id,
  string DisplayName,
  IReadOnlyList<string> Extensions,
  StillImageFileTypeSupportState SupportState,
  bool SupportsImport,
  bool SupportsAssociationSelection,
  string DecisionNote);

public static class StillImageFileTypeCatalog
{
  public const string SupportedStillImageSummary = "PNG, JPEG, BMP, and single-page TIFF still images";
  public const string UnsupportedStillImageMessage = "Only PNG, JPEG, BMP, and single-page TIFF still images can be opened here.";
  public const string MultiFrameStillImageMessage = "Dallario currently supports static single-frame still images only. Animated or multi-page files are not supported here.";

  /// <summary>
  /// The order here is the order seen by every filtered list and by the per-type entries of the
  /// dialog filter. Wrapping in ReadOnlyCollection keeps GetAllDefinitions from handing out a
  /// modifiable list.
  /// </summary>
  private static readonly IReadOnlyList<StillImageFileTypeDefinition> AllDefinitions =
    new ReadOnlyCollection<StillImageFileTypeDefinition>(
    [
      new(
        Id: "png",
        DisplayName: "PNG image",
        Extensions: [ ".png" ],
        SupportState: StillImageFileTypeSupportState.Supported,
        SupportsImport: true,
        SupportsAssociationSelection: true,
        DecisionNote: "In scope now for static still-image intake and file association."),
      new(
        Id: "jpeg",
        DisplayName: "JPEG image",
        Extensions: [ ".jpg", ".jpeg" ],
        SupportState: StillImageFileTypeSupportState.Supported,
        SupportsImport: true,
        SupportsAssociationSelection: true,
        DecisionNote: "In scope now for static still-image intake and file association."),
      new(
        Id: "bmp",
        DisplayName: "Bitmap image",
        Extensions: [ ".bmp" ],
        SupportState: StillImageFileTypeSupportState.Supported,
        SupportsImport: true,
        SupportsAssociationSelection: true,
        DecisionNote: "In scope now for static still-image intake and file association."),
      new(
        Id: "tiff",
        DisplayName: "TIFF image",
        Extensions: [ ".tif", ".tiff" ],
        SupportState: StillImageFileTypeSupportState.Supported,
        SupportsImport: true,
        SupportsAssociationSelection: true,
        DecisionNote: "In scope now only for static single-page TIFF intake and file association."),
      new(
        Id: "gif",
        DisplayName: "GIF image",
        Extensions: [ ".gif" ],
        SupportState: StillImageFileTypeSupportState.Deferred,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Deferred until Dallario has one explicit animated-GIF intake contract instead of silently flattening motion to one still frame."),
      new(
        Id: "webp",
        DisplayName: "WebP image",
        Extensions: [ ".webp" ],
        SupportState: StillImageFileTypeSupportState.Deferred,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Deferred until current runtime decoder support and animated-WebP handling are validated explicitly."),
      new(
        Id: "avif",
        DisplayName: "AVIF image",
        Extensions: [ ".avif" ],
        SupportState: StillImageFileTypeSupportState.Deferred,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Deferred until current runtime decoder support and animated-AVIF handling are validated explicitly."),
      new(
        Id: "heif",
        DisplayName: "HEIF / HEIC image",
        Extensions: [ ".heic", ".heif" ],
        SupportState: StillImageFileTypeSupportState.Deferred,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Deferred until current Windows codec/plugin availability is validated as a dependable baseline."),
      new(
        Id: "ico",
        DisplayName: "ICO icon",
        Extensions: [ ".ico" ],
        SupportState: StillImageFileTypeSupportState.OutOfScope,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Not in scope for the first default-viewer slice; icon-preview handling needs a separate product decision."),
      new(
        Id: "psd",
        DisplayName: "PSD document",
        Extensions: [ ".psd" ],
        SupportState: StillImageFileTypeSupportState.OutOfScope,
        SupportsImport: false,
        SupportsAssociationSelection: false,
        DecisionNote: "Not in scope for the first default-viewer slice; layered Photoshop preview handling needs a separate product decision.")
    ]);

  /// <summary>
  /// Flattens the table so each extension becomes its own key pointing at its owning definition;
  /// for example, ".jpg" and ".jpeg" both map to the jpeg entry. Keys keep the leading dot to match
  /// what Path.GetExtension returns. ToDictionary throws on a duplicate key, and with
  /// OrdinalIgnoreCase that includes case-only duplicates, so two rows sharing an extension would
  /// fail type initialization.
  /// </summary>
  private static readonly Dictionary<string, StillImageFileTypeDefinition> DefinitionByExtension =
    AllDefinitions
      .SelectMany(
        definition => definition.Extensions,
        static (definition, extension) => new KeyValuePair<string, StillImageFileTypeDefinition>(extension, definition))
      .ToDictionary(
        static pair => pair.Key,
        static pair => pair.Value,
        StringComparer.OrdinalIgnoreCase);

  public static IReadOnlyList<StillImageFileTypeDefinition> GetAllDefinitions()
    => AllDefinitions;

  /// <summary>
  /// Returns a new array on each call, in table order; with the current table that is png, jpeg,
  /// bmp and tiff.
  /// </summary>
  public static IReadOnlyList<StillImageFileTypeDefinition> GetImportableDefinitions()
    => AllDefinitions
      .Where(static definition => definition.SupportsImport)
      .ToArray();

  public static IReadOnlyList<StillImageFileTypeDefinition> GetAssociationSelectableDefinitions()
    => AllDefinitions
      .Where(static definition => definition.SupportsAssociationSelection)
      .ToArray();

  /// <summary>
  /// Selects on the association flag rather than on SupportState; with the current table this
  /// yields gif, webp, avif, heif, ico and psd.
  /// </summary>
  public static IReadOnlyList<StillImageFileTypeDefinition> GetDeferredOrOutOfScopeDefinitions()
    => AllDefinitions
      .Where(static definition => !definition.SupportsAssociationSelection)
      .ToArray();

  /// <summary>
  /// Builds a dialog filter string of alternating description and pattern segments, all joined by
  /// '|'.
  /// </summary>
  public static string CreateOpenFileDialogFilter()
  {
    var importableDefinitions = GetImportableDefinitions();
    // With the current table the combined pattern is "*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
    // which becomes the first, default entry.
    var combinedPattern = string.Join(
      ';',
      importableDefinitions
        .SelectMany(static definition => definition.Extensions)
        .Select(static extension => "*" + extension));

    // Capacity covers the combined entry, one entry per importable type, and the trailing
    // all-files entry.
    var filters = new List<string>(importableDefinitions.Count + 2)
    {
      $"Supported still images ({combinedPattern})|{combinedPattern}"
    };

    foreach (var definition in importableDefinitions)
    {
      var pattern = string.Join(';', definition.Extensions.Select(static extension => "*" + extension));
      // For example, the jpeg row produces "JPEG image (*.jpg;*.jpeg)|*.jpg;*.jpeg".
      filters.Add($"{definition.DisplayName} ({pattern})|{pattern}");
    }

    filters.Add("All files (*.*)|*.*");

    return string.Join("|", filters);
  }

  public static bool IsSupportedImportExtension(string path)
    => ResolveDefinitionForPath(path)?.SupportsImport == true;

  public static StillImageFileTypeDefinition? ResolveDefinitionForPath(string path)
  {
    // Null, empty and whitespace paths return null before any call to Path.GetExtension.
    if (string.IsNullOrWhiteSpace(path))
    {
      return null;
    }

    // Takes the text from the last dot, so "photo.final.JPG" gives ".JPG", which the
    // case-insensitive index matches to jpeg; a path with no extension gives an empty string and
    // resolves to null.
    var extension = Path.GetExtension(path);
    return string.IsNullOrWhiteSpace(extension)
      ? null
      : DefinitionByExtension.GetValueOrDefault(extension);
  }
}
