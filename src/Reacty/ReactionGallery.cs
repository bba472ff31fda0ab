/*
 * Holds the reaction catalog embedded as Reacty.Catalog.json, groups it by category and keeps a
 * favorites set saved as a sorted JSON array. VisibleReactions filters by the current Category:
 * All and Favorites are special values, and any other name must be a catalog category.
 * ToggleFavorite changes the set, writes it to disk, and undoes the change if saving fails.
 */
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Reacty;
internal sealed record Reaction(string Id, string Category, string Extension)
{ internal string Barcode => $"Quillmark.Reacty.Spawnable.{Id}"; internal string Thumbnail => $"Thumbnails.{Id}.{Extension}"; }
internal sealed class ReactionGallery
{
    internal const string All = "All", Favorites = "Favorites";
    internal string Category { get; set; } = All;
    readonly Dictionary<string, Reaction[]> _byCategory;
    readonly Reaction[] _all;
    readonly HashSet<string> _favorites;
    readonly string _savePath;
    internal string[] PeopleCategories { get; }
    internal string[] TypeCategories { get; }
    internal int Page { get; set; }

    internal ReactionGallery(string savePath, Action<string> warn)
    {
        _savePath = savePath;
        using var stream = typeof(ReactionGallery).Assembly.GetManifestResourceStream("Reacty.Catalog.json");
        _all = JsonSerializer.Deserialize<Reaction[]>(stream!) ?? throw new InvalidDataException("The reaction catalog is empty.");
        _byCategory = _all.GroupBy(reaction => reaction.Category).ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        // People categories keep this fixed order and drop names absent from the catalog, and all
        // other categories become type categories.
        PeopleCategories = new[] { "Flamingo", "Joe Bart", "M. Jackson", "Speed", "Flight" }.Where(_byCategory.ContainsKey).ToArray();
        TypeCategories = _byCategory.Keys.Except(PeopleCategories, StringComparer.Ordinal).ToArray();
        _favorites = new(StringComparer.Ordinal);
        // A missing or unreadable file leaves favorites empty, and only IO, access and JSON errors
        // are caught and reported through warn.
        try { if (File.Exists(savePath)) _favorites.UnionWith(JsonSerializer.Deserialize<string[]>(File.ReadAllText(savePath)) ?? Array.Empty<string>()); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { warn("Could not read Reacty favorites: " + error.Message); }
    }
    internal Reaction[] VisibleReactions() => Category switch { All => _all, Favorites => _all.Where(IsFavorite).ToArray(), _ => _byCategory[Category] };
    internal bool IsFavorite(Reaction reaction) => _favorites.Contains(reaction.Id);
    internal void ToggleFavorite(Reaction reaction)
    {
        var wasFavorite = !_favorites.Add(reaction.Id); if (wasFavorite) _favorites.Remove(reaction.Id);
        // Writing to a .tmp file and moving it over the save path keeps a partly written file from
        // replacing the old one.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_savePath)!); var temporary = $"{_savePath}.tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_favorites.OrderBy(id => id, StringComparer.Ordinal))); File.Move(temporary, _savePath, true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { if (wasFavorite) _favorites.Add(reaction.Id); else _favorites.Remove(reaction.Id); throw; }
    }
}
