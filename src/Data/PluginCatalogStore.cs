/*
 * Keeps the whole plugin library in one SQLite file: products with their installations,
 * categories, tags, presets, scenes built from nested blocks and rules, and decks that list scenes
 * in order. Every public method opens its own connection, and methods that change several rows
 * wrap them in one transaction, so a failure leaves nothing half-written. Initialize must run
 * before the other methods, since only it creates the tables. Scans feed UpsertScanResults, which
 * groups installations into products by normalized name, and merge, split and delete keep
 * dependent tables in step by hand. JSON backups are read into private records, matched against
 * existing products, then previewed or imported.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PluginBrowser.Models;
using PluginBrowser.ViewModels;

namespace PluginBrowser.Data;

/// <summary>
/// The library, kept in one SQLite file in the program's data folder under LocalApplicationData.
/// </summary>
public sealed class PluginCatalogStore
{
    /// <summary>
    /// Shown in place of a name when a rule or deck entry points at a category, tag, preset,
    /// product or scene that is no longer stored.
    /// </summary>
    private const string MissingText = "(missing)";

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so running the script on an existing file changes
    /// nothing. Ids are GUIDs kept as text, booleans are 0 or 1, and enum values are stored by
    /// name. No foreign keys are declared, so deleting or merging rows must clear the dependent
    /// tables itself. The UNIQUE file_path gives each path at most one installation row, and tag
    /// names are unique regardless of case.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS products (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL DEFAULT '',
            vendor TEXT NOT NULL DEFAULT '',
            alias TEXT NOT NULL DEFAULT '',
            description TEXT NOT NULL DEFAULT '',
            use_case TEXT NOT NULL DEFAULT '',
            product_url TEXT NOT NULL DEFAULT '',
            image_path TEXT NOT NULL DEFAULT '',
            is_favorite INTEGER NOT NULL DEFAULT 0,
            is_hidden INTEGER NOT NULL DEFAULT 0,
            host_product_id TEXT NULL
        );
        CREATE TABLE IF NOT EXISTS installations (
            id TEXT PRIMARY KEY,
            product_id TEXT NOT NULL,
            name TEXT NOT NULL DEFAULT '',
            vendor TEXT NOT NULL DEFAULT '',
            version TEXT NOT NULL DEFAULT '',
            architecture TEXT NOT NULL DEFAULT '',
            format TEXT NOT NULL DEFAULT 'Unknown',
            file_path TEXT NOT NULL UNIQUE,
            date_discovered TEXT NOT NULL,
            last_seen TEXT NOT NULL,
            is_missing INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_installations_product ON installations (product_id);
        CREATE TABLE IF NOT EXISTS categories (
            id TEXT PRIMARY KEY,
            parent_id TEXT NULL,
            name TEXT NOT NULL,
            sort_order INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS product_categories (
            product_id TEXT NOT NULL,
            category_id TEXT NOT NULL,
            PRIMARY KEY (product_id, category_id)
        );
        CREATE TABLE IF NOT EXISTS tags (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL UNIQUE COLLATE NOCASE
        );
        CREATE TABLE IF NOT EXISTS product_tags (
            product_id TEXT NOT NULL,
            tag_id TEXT NOT NULL,
            PRIMARY KEY (product_id, tag_id)
        );
        CREATE TABLE IF NOT EXISTS presets (
            id TEXT PRIMARY KEY,
            product_id TEXT NOT NULL,
            name TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS scenes (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            description TEXT NOT NULL DEFAULT '',
            sort_order INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS scene_blocks (
            id TEXT PRIMARY KEY,
            scene_id TEXT NOT NULL,
            parent_block_id TEXT NULL,
            name TEXT NOT NULL,
            sort_order INTEGER NOT NULL DEFAULT 0,
            match_mode TEXT NOT NULL DEFAULT 'All'
        );
        CREATE INDEX IF NOT EXISTS ix_scene_blocks_scene ON scene_blocks (scene_id);
        CREATE TABLE IF NOT EXISTS scene_rules (
            id TEXT PRIMARY KEY,
            block_id TEXT NOT NULL,
            kind TEXT NOT NULL,
            target_id TEXT NOT NULL,
            preset_id TEXT NULL,
            sort_order INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_scene_rules_block ON scene_rules (block_id);
        CREATE TABLE IF NOT EXISTS decks (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            description TEXT NOT NULL DEFAULT '',
            sort_order INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS deck_scenes (
            id TEXT PRIMARY KEY,
            deck_id TEXT NOT NULL,
            scene_id TEXT NOT NULL,
            position INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX IF NOT EXISTS ix_deck_scenes_deck ON deck_scenes (deck_id);
        """;

    /// <summary>
    /// Every table in the schema, cleared in this order by ResetDatabase.
    /// </summary>
    private static readonly string[] Tables =
    [
        "products", "installations", "categories", "product_categories", "tags", "product_tags",
        "presets", "scenes", "scene_blocks", "scene_rules", "decks", "deck_scenes"
    ];

    /// <summary>
    /// Fixed location of the database file; Open creates the file when absent, but its tables come
    /// only from Initialize.
    /// </summary>
    public string DatabasePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SceneDeck",
        "SceneDeck.db");

    /// <summary>
    /// Creates the folder and then the tables; it can be called again at any time, since the schema
    /// script only adds what is absent.
    /// </summary>
    public void Initialize()
    {
        var directory = Path.GetDirectoryName(DatabasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var connection = Open();
        Execute(connection, SchemaSql);
    }

    /// <summary>
    /// Empties every table but keeps the schema. Initialize runs first so the DELETE statements
    /// find their tables even on a new file, and all deletes share one transaction, so either the
    /// whole library is cleared or none of it.
    /// </summary>
    public void ResetDatabase()
    {
        Initialize();
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        foreach (var table in Tables)
        {
            // Table names come from the fixed list above; there are no values in this statement.
            Execute(connection, $"DELETE FROM {table}");
        }

        transaction.Commit();
    }

    // ---------------------------------------------------------------- products

    public IReadOnlyList<PluginProduct> LoadProducts()
    {
        // Reads installations first and groups them by product id, then reads the products and
        // attaches each group, so two queries serve the whole list. A product with no
        // installations gets an empty list; installations whose product row is gone are read but
        // never attached.
        using var connection = Open();
        var installationsByProduct = new Dictionary<Guid, List<PluginInstallation>>();
        using (var command = Command(connection, """
            SELECT id, product_id, name, vendor, version, architecture, format, file_path,
                   date_discovered, last_seen, is_missing
            FROM installations
            """))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // A product id that does not parse becomes Guid.Empty, so all such rows gather
                // under one key.
                var productId = ReadGuid(reader, 1);
                if (!installationsByProduct.TryGetValue(productId, out var list))
                {
                    list = [];
                    installationsByProduct[productId] = list;
                }

                list.Add(new PluginInstallation
                {
                    Id = ReadGuid(reader, 0),
                    Name = reader.GetString(2),
                    Vendor = reader.GetString(3),
                    Version = reader.GetString(4),
                    Architecture = reader.GetString(5),
                    Format = ParseEnum(reader.GetString(6), PluginFormat.Unknown),
                    FilePath = reader.GetString(7),
                    DateDiscovered = ParseDate(reader.GetString(8)),
                    LastSeen = ParseDate(reader.GetString(9)),
                    IsMissing = reader.GetInt64(10) != 0
                });
            }
        }

        var products = new List<PluginProduct>();
        // The self-join fills HostProductName for hosted products; a host id with no matching row
        // leaves the name null. Products sort by name regardless of case, with the id breaking
        // ties so the order is stable.
        using (var command = Command(connection, """
            SELECT p.id, p.name, p.vendor, p.alias, p.description, p.use_case, p.product_url,
                   p.image_path, p.is_favorite, p.is_hidden, p.host_product_id, h.name
            FROM products p
            LEFT JOIN products h ON h.id = p.host_product_id
            ORDER BY p.name COLLATE NOCASE, p.id
            """))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = ReadGuid(reader, 0);
                installationsByProduct.TryGetValue(id, out var installations);
                // Installations are ordered by format, by the enum's underlying value, then by
                // file path with ordinal comparison.
                products.Add(new PluginProduct
                {
                    Id = id,
                    Name = reader.GetString(1),
                    Vendor = reader.GetString(2),
                    Alias = reader.GetString(3),
                    Description = reader.GetString(4),
                    UseCase = reader.GetString(5),
                    ProductUrl = reader.GetString(6),
                    ImagePath = reader.GetString(7),
                    IsFavorite = reader.GetInt64(8) != 0,
                    IsHidden = reader.GetInt64(9) != 0,
                    HostProductId = ReadNullableGuid(reader, 10),
                    HostProductName = reader.IsDBNull(11) ? null : reader.GetString(11),
                    Installations = (installations ?? [])
                        .OrderBy(installation => installation.Format)
                        .ThenBy(installation => installation.FilePath, StringComparer.Ordinal)
                        .ToList()
                });
            }
        }

        return products;
    }

    /// <summary>
    /// Builds a map from product id to the set of its category ids; products without categories are
    /// absent from the map rather than mapped to empty sets.
    /// </summary>
    public Dictionary<Guid, HashSet<Guid>> LoadCategoryAssignments()
    {
        using var connection = Open();
        using var command = Command(connection, "SELECT product_id, category_id FROM product_categories");
        using var reader = command.ExecuteReader();
        var assignments = new Dictionary<Guid, HashSet<Guid>>();
        while (reader.Read())
        {
            var productId = ReadGuid(reader, 0);
            if (!assignments.TryGetValue(productId, out var set))
            {
                set = [];
                assignments[productId] = set;
            }

            set.Add(ReadGuid(reader, 1));
        }

        return assignments;
    }

    /// <summary>
    /// Writes one scan: known paths are refreshed, new paths become installations under a product
    /// chosen by normalized name, and stored paths absent from the scan are flagged missing, all in
    /// one transaction. For example, two new paths whose names normalize like an existing
    /// standalone product are both added under it; with no such product, the first creates one and
    /// the second joins it.
    /// </summary>
    public void UpsertScanResults(IReadOnlyList<PluginInstallation> installations)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // One timestamp serves every row touched by this scan, so they all share the same
        // last_seen.
        var now = FormatDate(DateTime.UtcNow);

        // Snapshot of the stored installations: path to id for refreshing, and the id set for
        // choosing installation ids that do not collide.
        var existingByPath = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var existingIds = new HashSet<Guid>();
        using (var command = Command(connection, "SELECT id, file_path FROM installations"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = ReadGuid(reader, 0);
                existingIds.Add(id);
                existingByPath[reader.GetString(1)] = id;
            }
        }

        // Hosted content is never a scan target, so only standalone products take part in grouping.
        var productsByName = new Dictionary<string, Guid>(StringComparer.Ordinal);
        // Ordered by rowid with TryAdd, so when two products share a normalized name the oldest
        // one receives new installations. Names that normalize to empty are left out.
        using (var command = Command(connection,
            "SELECT id, name FROM products WHERE host_product_id IS NULL ORDER BY rowid"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var key = PluginProduct.NormalizeName(reader.GetString(1));
                if (key.Length > 0)
                {
                    productsByName.TryAdd(key, ReadGuid(reader, 0));
                }
            }
        }

        // Paths handled in this scan; the loop uses it to skip repeats within the input, and the
        // final loop uses it to find stored paths that were not seen.
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var installation in installations)
        {
            var path = installation.FilePath ?? "";
            // An empty path is skipped without being recorded; a repeated path keeps only its
            // first entry.
            if (path.Length == 0 || !seenPaths.Add(path))
            {
                continue;
            }

            // A known path keeps its id and product; only the scanned fields, last_seen and the
            // missing flag change, so edits made to the product row stay as they are.
            if (existingByPath.TryGetValue(path, out var existingId))
            {
                Execute(connection, """
                    UPDATE installations
                    SET name = $name, vendor = $vendor, version = $version, architecture = $architecture,
                        format = $format, last_seen = $now, is_missing = 0
                    WHERE id = $id
                    """,
                    ("$name", installation.Name ?? ""),
                    ("$vendor", installation.Vendor ?? ""),
                    ("$version", installation.Version ?? ""),
                    ("$architecture", installation.Architecture ?? ""),
                    ("$format", installation.Format.ToString()),
                    ("$now", now),
                    ("$id", existingId.ToString()));
                continue;
            }

            var key = PluginProduct.NormalizeName(installation.Name);
            // No matching product, or a name that normalizes to empty, creates a new standalone
            // product. Only a non-empty key is remembered, so nameless installations each get
            // their own product.
            if (key.Length == 0 || !productsByName.TryGetValue(key, out var productId))
            {
                productId = Guid.NewGuid();
                InsertProduct(connection, productId, installation.Name ?? "", installation.Vendor ?? "", null);
                if (key.Length > 0)
                {
                    productsByName[key] = productId;
                }
            }

            // The incoming id is kept unless it is empty, already stored, or used earlier in this
            // scan; adding it to the set keeps later installations from reusing it.
            var installationId = installation.Id == Guid.Empty || existingIds.Contains(installation.Id)
                ? Guid.NewGuid()
                : installation.Id;
            existingIds.Add(installationId);
            InsertInstallation(connection, installationId, productId, installation, FormatDate(installation.DateDiscovered), now, false);
        }

        // Only rows that existed before this scan can be flagged; rows found again were reset to
        // is_missing = 0 above.
        foreach (var (path, id) in existingByPath)
        {
            if (!seenPaths.Contains(path))
            {
                Execute(connection, "UPDATE installations SET is_missing = 1 WHERE id = $id", ("$id", id.ToString()));
            }
        }

        transaction.Commit();
    }

    /// <summary>
    /// Writes the editable fields of the product row; the host link is not touched, and null text
    /// is stored as an empty string. An unknown id matches no row and changes nothing.
    /// </summary>
    public void SavePluginMetadata(PluginProduct product)
    {
        using var connection = Open();
        Execute(connection, """
            UPDATE products
            SET name = $name, vendor = $vendor, alias = $alias, description = $description,
                use_case = $useCase, product_url = $productUrl, image_path = $imagePath,
                is_favorite = $isFavorite, is_hidden = $isHidden
            WHERE id = $id
            """,
            ("$name", product.Name ?? ""),
            ("$vendor", product.Vendor ?? ""),
            ("$alias", product.Alias ?? ""),
            ("$description", product.Description ?? ""),
            ("$useCase", product.UseCase ?? ""),
            ("$productUrl", product.ProductUrl ?? ""),
            ("$imagePath", product.ImagePath ?? ""),
            ("$isFavorite", product.IsFavorite ? 1 : 0),
            ("$isHidden", product.IsHidden ? 1 : 0),
            ("$id", product.Id.ToString()));
    }

    /// <summary>
    /// Creates a product hosted by another one, with trimmed name and vendor and all other fields
    /// blank, and returns its new id. The host id is stored as given.
    /// </summary>
    public Guid AddHostedProduct(Guid hostProductId, string name, string vendor)
    {
        var id = Guid.NewGuid();
        using var connection = Open();
        InsertProduct(connection, id, (name ?? "").Trim(), (vendor ?? "").Trim(), hostProductId);
        return id;
    }

    /// <summary>
    /// Removes the product and, in the same transaction, every row that points at it by product id:
    /// category and tag links, presets, installations and the scene rules targeting it.
    /// </summary>
    public void DeleteHostedProduct(Guid hostedProductId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var idParam = ("$id", (object?)hostedProductId.ToString());
        Execute(connection, "DELETE FROM product_categories WHERE product_id = $id", idParam);
        Execute(connection, "DELETE FROM product_tags WHERE product_id = $id", idParam);
        Execute(connection, "DELETE FROM presets WHERE product_id = $id", idParam);
        Execute(connection, "DELETE FROM installations WHERE product_id = $id", idParam);
        Execute(connection, "DELETE FROM scene_rules WHERE target_id = $id", idParam);
        Execute(connection, "DELETE FROM products WHERE id = $id", idParam);
        transaction.Commit();
    }

    /// <summary>
    /// Moves everything from the source product onto the target, then deletes the source, all in
    /// one transaction. Equal ids, or either product absent, return with nothing written.
    /// Installations, scene rules and hosted products follow the target, category and tag links are
    /// merged without duplicates, and the target's blank text fields take the source's values.
    /// </summary>
    public void MergeProducts(Guid sourceProductId, Guid targetProductId)
    {
        if (sourceProductId == targetProductId)
        {
            return;
        }

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var source = LoadProductRow(connection, sourceProductId);
        var target = LoadProductRow(connection, targetProductId);
        // Nothing has been written yet, so returning here leaves both products as they were.
        if (source is null || target is null)
        {
            return;
        }

        var sourceParam = ("$source", (object?)sourceProductId.ToString());
        var targetParam = ("$target", (object?)targetProductId.ToString());
        Execute(connection, "UPDATE installations SET product_id = $target WHERE product_id = $source", sourceParam, targetParam);
        // INSERT OR IGNORE drops links the target already has, since the pair is the primary key;
        // the source's links are deleted right after.
        Execute(connection, """
            INSERT OR IGNORE INTO product_categories (product_id, category_id)
            SELECT $target, category_id FROM product_categories WHERE product_id = $source
            """, sourceParam, targetParam);
        Execute(connection, "DELETE FROM product_categories WHERE product_id = $source", sourceParam);
        Execute(connection, """
            INSERT OR IGNORE INTO product_tags (product_id, tag_id)
            SELECT $target, tag_id FROM product_tags WHERE product_id = $source
            """, sourceParam, targetParam);
        Execute(connection, "DELETE FROM product_tags WHERE product_id = $source", sourceParam);

        // A source preset whose name the target already has is folded into the target's preset.
        var targetPresets = LoadProductPresets(connection, targetProductId)
            .GroupBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Id, StringComparer.OrdinalIgnoreCase);
        // Target presets are keyed by name regardless of case; among target duplicates the first
        // in name order wins. Rules on a folded preset are repointed before that preset is
        // deleted, while other source presets simply change owner.
        foreach (var preset in LoadProductPresets(connection, sourceProductId))
        {
            if (targetPresets.TryGetValue(preset.Name, out var targetPresetId))
            {
                Execute(connection, "UPDATE scene_rules SET preset_id = $new WHERE preset_id = $old",
                    ("$new", targetPresetId.ToString()), ("$old", preset.Id.ToString()));
                Execute(connection, "DELETE FROM presets WHERE id = $id", ("$id", preset.Id.ToString()));
            }
            else
            {
                Execute(connection, "UPDATE presets SET product_id = $target WHERE id = $id",
                    targetParam, ("$id", preset.Id.ToString()));
            }
        }

        // Rules naming the source product now name the target, so scenes keep including or
        // excluding the same plugin.
        Execute(connection, "UPDATE scene_rules SET target_id = $target WHERE target_id = $source", sourceParam, targetParam);
        // Products hosted by the source move to the target; the id <> $target guard keeps the
        // target from being made its own host.
        Execute(connection, "UPDATE products SET host_product_id = $target WHERE host_product_id = $source AND id <> $target",
            sourceParam, targetParam);
        // When the target was hosted by the source, it takes the source's host instead of pointing
        // at a row about to be deleted; a standalone source leaves the target standalone.
        if (target.HostProductId == sourceProductId)
        {
            Execute(connection, "UPDATE products SET host_product_id = $host WHERE id = $target",
                ("$host", source.HostProductId?.ToString()), targetParam);
        }

        // Uses the source row read at the start, so the target keeps its own text and only fills
        // fields that are blank.
        FillBlankProductFields(connection, targetProductId, source);
        Execute(connection, "DELETE FROM products WHERE id = $source", sourceParam);
        transaction.Commit();
    }

    /// <summary>
    /// Moves one installation into a new standalone product named after it and returns that
    /// product's id. Returns null when the installation does not belong to the given product or
    /// when the product has fewer than two installations, so the source product always keeps at
    /// least one.
    /// </summary>
    public Guid? SplitInstallationToNewProduct(Guid productId, Guid installationId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        string? name = null;
        string? vendor = null;
        using (var command = Command(connection,
            "SELECT name, vendor FROM installations WHERE id = $id AND product_id = $product",
            ("$id", installationId.ToString()), ("$product", productId.ToString())))
        using (var reader = command.ExecuteReader())
        {
            if (reader.Read())
            {
                name = reader.GetString(0);
                vendor = reader.GetString(1);
            }
        }

        if (name is null || vendor is null)
        {
            return null;
        }

        // With two installations the count is 2 and the split goes ahead, leaving one behind; with
        // one installation the method stops here.
        var count = Convert.ToInt64(Scalar(connection,
            "SELECT COUNT(*) FROM installations WHERE product_id = $product", ("$product", productId.ToString())));
        if (count < 2)
        {
            return null;
        }

        var newProductId = Guid.NewGuid();
        InsertProduct(connection, newProductId, name, vendor, null);
        Execute(connection, "UPDATE installations SET product_id = $product WHERE id = $id",
            ("$product", newProductId.ToString()), ("$id", installationId.ToString()));
        transaction.Commit();
        return newProductId;
    }

    // ---------------------------------------------------------------- categories

    public IReadOnlyList<CategoryNodeViewModel> LoadCategories()
    {
        // Turns the flat category rows into a tree of view-model nodes and returns the top level.
        // Rows are visited in name order, case ignored, with id as tie-break, so each parent
        // receives its children in that order and roots come out in that order too.
        using var connection = Open();
        var rows = LoadCategoryRows(connection);
        var nodes = rows.Values.ToDictionary(row => row.Id, row => new CategoryNodeViewModel(row.Id, row.Name));
        var roots = new List<CategoryNodeViewModel>();
        foreach (var row in rows.Values.OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.Id))
        {
            // A category whose parent is gone is shown at the top.
            if (row.ParentId is Guid parentId && nodes.TryGetValue(parentId, out var parent))
            {
                parent.AddChild(nodes[row.Id]);
            }
            else
            {
                roots.Add(nodes[row.Id]);
            }
        }

        return roots;
    }

    /// <summary>
    /// Places the category after its siblings: sort_order is one past the highest among categories
    /// with the same parent, and IS matches NULL so top-level categories count each other. The
    /// first child gets COALESCE(NULL, -1) + 1 = 0; with siblings at 0, 1 and 2 it gets 3. INSERT
    /// OR REPLACE lets a known id be written again.
    /// </summary>
    public void AddCategory(Guid id, Guid? parentId, string name)
    {
        using var connection = Open();
        Execute(connection, """
            INSERT OR REPLACE INTO categories (id, parent_id, name, sort_order)
            VALUES ($id, $parent, $name,
                (SELECT COALESCE(MAX(sort_order), -1) + 1 FROM categories WHERE parent_id IS $parent))
            """,
            ("$id", id.ToString()),
            ("$parent", parentId?.ToString()),
            ("$name", (name ?? "").Trim()));
    }

    /// <summary>
    /// Deletes each given category with all its descendants and their product links, in one
    /// transaction. The recursive query walks parent_id downward from each id; UNION drops repeats,
    /// and the set merges overlapping subtrees, so choosing a parent and its child deletes each row
    /// once.
    /// </summary>
    public void DeleteCategories(IReadOnlyCollection<Guid> categoryIds)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var categoryIdsToDelete = new HashSet<Guid>();
        foreach (var categoryId in categoryIds)
        {
            using var command = Command(connection, """
                WITH RECURSIVE subtree(id) AS (
                    SELECT $id
                    UNION
                    SELECT c.id FROM categories c JOIN subtree s ON c.parent_id = s.id
                )
                SELECT id FROM subtree
                """, ("$id", categoryId.ToString()));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                categoryIdsToDelete.Add(ReadGuid(reader, 0));
            }
        }

        foreach (var categoryId in categoryIdsToDelete)
        {
            var idParam = ("$id", (object?)categoryId.ToString());
            Execute(connection, "DELETE FROM product_categories WHERE category_id = $id", idParam);
            Execute(connection, "DELETE FROM categories WHERE id = $id", idParam);
        }

        transaction.Commit();
    }

    /// <summary>
    /// INSERT OR IGNORE makes a repeated assignment a no-op, since the pair is the primary key.
    /// </summary>
    public void SaveCategoryAssignment(Guid productId, Guid categoryId)
    {
        using var connection = Open();
        Execute(connection, "INSERT OR IGNORE INTO product_categories (product_id, category_id) VALUES ($product, $category)",
            ("$product", productId.ToString()), ("$category", categoryId.ToString()));
    }

    /// <summary>
    /// Deleting a link that does not exist changes nothing.
    /// </summary>
    public void DeleteCategoryAssignment(Guid productId, Guid categoryId)
    {
        using var connection = Open();
        Execute(connection, "DELETE FROM product_categories WHERE product_id = $product AND category_id = $category",
            ("$product", productId.ToString()), ("$category", categoryId.ToString()));
    }

    // ---------------------------------------------------------------- tags and presets

    public IReadOnlyList<TagInfo> LoadTags()
    {
        // All tags ordered by name, case ignored.
        using var connection = Open();
        return ReadTags(connection, "SELECT id, name FROM tags ORDER BY name COLLATE NOCASE");
    }

    /// <summary>
    /// Only the tags linked to one product, in the same name order.
    /// </summary>
    public IReadOnlyList<TagInfo> LoadProductTags(Guid productId)
    {
        using var connection = Open();
        return ReadTags(connection, """
            SELECT t.id, t.name FROM tags t
            JOIN product_tags pt ON pt.tag_id = t.id
            WHERE pt.product_id = $product
            ORDER BY t.name COLLATE NOCASE
            """, ("$product", productId.ToString()));
    }

    /// <summary>
    /// Trims the name, rejects a blank one with ArgumentException, then finds or creates the tag
    /// and links it in one transaction. The returned tag carries the stored spelling, which may
    /// differ in case from the input when the tag already existed.
    /// </summary>
    public TagInfo AddTagToProduct(Guid productId, string tagName)
    {
        var name = (tagName ?? "").Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("A tag needs a name.", nameof(tagName));
        }

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var tag = GetOrCreateTag(connection, name, null);
        Execute(connection, "INSERT OR IGNORE INTO product_tags (product_id, tag_id) VALUES ($product, $tag)",
            ("$product", productId.ToString()), ("$tag", tag.Id.ToString()));
        transaction.Commit();
        return tag;
    }

    /// <summary>
    /// Drops the link only; the tag row itself stays even when no product uses it any more.
    /// </summary>
    public void RemoveTagFromProduct(Guid productId, Guid tagId)
    {
        using var connection = Open();
        Execute(connection, "DELETE FROM product_tags WHERE product_id = $product AND tag_id = $tag",
            ("$product", productId.ToString()), ("$tag", tagId.ToString()));
    }

    /// <summary>
    /// Presets of one product in name order, case ignored.
    /// </summary>
    public IReadOnlyList<PluginPresetInfo> LoadProductPresets(Guid productId)
    {
        using var connection = Open();
        return LoadProductPresets(connection, productId);
    }

    // ---------------------------------------------------------------- scenes

    public IReadOnlyList<SceneInfo> LoadScenes()
    {
        // Scenes ordered by their sort_order, with name breaking ties.
        using var connection = Open();
        using var command = Command(connection,
            "SELECT id, name, description FROM scenes ORDER BY sort_order, name COLLATE NOCASE");
        using var reader = command.ExecuteReader();
        var scenes = new List<SceneInfo>();
        while (reader.Read())
        {
            scenes.Add(new SceneInfo(ReadGuid(reader, 0), reader.GetString(1), reader.GetString(2)));
        }

        return scenes;
    }

    /// <summary>
    /// Every block of every scene in one flat list; the parent block id, null for top-level blocks,
    /// lets the caller rebuild each tree. A match_mode that does not parse falls back to All.
    /// </summary>
    public IReadOnlyList<SceneBlockInfo> LoadSceneBlocks()
    {
        using var connection = Open();
        using var command = Command(connection, """
            SELECT id, scene_id, parent_block_id, name, sort_order, match_mode
            FROM scene_blocks
            ORDER BY scene_id, sort_order, name COLLATE NOCASE
            """);
        using var reader = command.ExecuteReader();
        var blocks = new List<SceneBlockInfo>();
        while (reader.Read())
        {
            blocks.Add(new SceneBlockInfo(
                ReadGuid(reader, 0),
                ReadGuid(reader, 1),
                ReadNullableGuid(reader, 2),
                reader.GetString(3),
                reader.GetInt32(4),
                ParseEnum(reader.GetString(5), SceneBlockMatchMode.All)));
        }

        return blocks;
    }

    /// <summary>
    /// Trims the name and stores an empty description; InsertScene either appends the scene or, for
    /// a known id, renames it.
    /// </summary>
    public void AddScene(Guid sceneId, string name)
    {
        using var connection = Open();
        InsertScene(connection, sceneId, (name ?? "").Trim(), "");
    }

    /// <summary>
    /// Writes name and description as given, untrimmed, with null stored as an empty string.
    /// </summary>
    public void SaveScene(Guid sceneId, string name, string description)
    {
        using var connection = Open();
        Execute(connection, "UPDATE scenes SET name = $name, description = $description WHERE id = $id",
            ("$name", name ?? ""), ("$description", description ?? ""), ("$id", sceneId.ToString()));
    }

    /// <summary>
    /// Appends the block after its siblings: sort_order is the number of other blocks with the same
    /// scene and parent. IS matches NULL for top-level blocks, and excluding the block's own id
    /// keeps a re-added block from counting itself. With siblings at 0 and 1 the new block gets 2.
    /// The insert replaces any row with this id.
    /// </summary>
    public void AddSceneBlock(Guid blockId, Guid sceneId, Guid? parentBlockId, string name)
    {
        using var connection = Open();
        var siblingCount = Convert.ToInt32(Scalar(connection,
            "SELECT COUNT(*) FROM scene_blocks WHERE scene_id = $scene AND parent_block_id IS $parent AND id <> $id",
            ("$scene", sceneId.ToString()), ("$parent", parentBlockId?.ToString()), ("$id", blockId.ToString())));
        InsertSceneBlock(connection, blockId, sceneId, parentBlockId, (name ?? "").Trim(), siblingCount, SceneBlockMatchMode.All, true);
    }

    /// <summary>
    /// Renames one block; null becomes an empty string.
    /// </summary>
    public void SaveSceneBlockName(Guid blockId, string name)
    {
        using var connection = Open();
        Execute(connection, "UPDATE scene_blocks SET name = $name WHERE id = $id",
            ("$name", name ?? ""), ("$id", blockId.ToString()));
    }

    /// <summary>
    /// Stores the mode by enum name, which LoadSceneBlocks parses back.
    /// </summary>
    public void SaveSceneBlockMatchMode(Guid blockId, SceneBlockMatchMode matchMode)
    {
        using var connection = Open();
        Execute(connection, "UPDATE scene_blocks SET match_mode = $mode WHERE id = $id",
            ("$mode", matchMode.ToString()), ("$id", blockId.ToString()));
    }

    /// <summary>
    /// Deletes a scene or a block together with the blocks beneath it and their rules, in one
    /// transaction. For a scene, all its blocks are collected by scene id before the scene row
    /// goes; for a block, a recursive query gathers it and its descendants through parent_block_id.
    /// </summary>
    public void DeleteSceneNode(SceneNodeViewModel node)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var blockIds = new List<Guid>();
        if (node.Kind == SceneNodeKind.Scene)
        {
            using (var command = Command(connection, "SELECT id FROM scene_blocks WHERE scene_id = $scene",
                ("$scene", node.Id.ToString())))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    blockIds.Add(ReadGuid(reader, 0));
                }
            }

            // Deck references stay: a deck keeps an entry for a scene that no longer exists.
            Execute(connection, "DELETE FROM scenes WHERE id = $scene", ("$scene", node.Id.ToString()));
        }
        else
        {
            using var command = Command(connection, """
                WITH RECURSIVE subtree(id) AS (
                    SELECT $id
                    UNION
                    SELECT b.id FROM scene_blocks b JOIN subtree s ON b.parent_block_id = s.id
                )
                SELECT id FROM subtree
                """, ("$id", node.Id.ToString()));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                blockIds.Add(ReadGuid(reader, 0));
            }
        }

        // Each block's rules are deleted before the block itself.
        foreach (var blockId in blockIds)
        {
            Execute(connection, "DELETE FROM scene_rules WHERE block_id = $id", ("$id", blockId.ToString()));
            Execute(connection, "DELETE FROM scene_blocks WHERE id = $id", ("$id", blockId.ToString()));
        }

        transaction.Commit();
    }

    // ---------------------------------------------------------------- rules

    public IReadOnlyList<SceneRuleInfo> LoadSceneRules(Guid sceneBlockId)
    {
        // Reads the rules of one block in sort order, with rowid as tie-break, then builds a
        // display text for each. All rows are read and the reader closed before the lookups below
        // run their own queries.
        using var connection = Open();
        var rows = new List<(Guid Id, SceneRuleKind Kind, Guid TargetId, Guid? PresetId)>();
        using (var command = Command(connection, """
            SELECT id, kind, target_id, preset_id FROM scene_rules
            WHERE block_id = $block
            ORDER BY sort_order, rowid
            """, ("$block", sceneBlockId.ToString())))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                rows.Add((ReadGuid(reader, 0), ParseEnum(reader.GetString(1), SceneRuleKind.IncludeProduct),
                    ReadGuid(reader, 2), ReadNullableGuid(reader, 3)));
            }
        }

        // Category rows are loaded at most once, and only when a category rule is present.
        Dictionary<Guid, CategoryRow>? categories = null;
        var rules = new List<SceneRuleInfo>(rows.Count);
        foreach (var row in rows)
        {
            string text;
            switch (row.Kind)
            {
                case SceneRuleKind.IncludeCategory:
                    categories ??= LoadCategoryRows(connection);
                    // The text is the full path, such as Category: Effects / Reverb, or Category:
                    // (missing) when the category is gone.
                    text = "Category: " + (CategoryPath(categories, row.TargetId) ?? MissingText);
                    break;
                case SceneRuleKind.IncludeTag:
                    text = "Tag: " + (Scalar(connection, "SELECT name FROM tags WHERE id = $id",
                        ("$id", row.TargetId.ToString())) as string ?? MissingText);
                    break;
                case SceneRuleKind.ExcludeProduct:
                    text = "Exclude: " + ProductDisplayName(connection, row.TargetId);
                    break;
                // Covers IncludeProduct and any other kind; a preset that is set but gone shows as
                // (missing) inside the text.
                default:
                    text = "Product: " + ProductDisplayName(connection, row.TargetId);
                    if (row.PresetId is Guid presetId)
                    {
                        var presetName = Scalar(connection, "SELECT name FROM presets WHERE id = $id",
                            ("$id", presetId.ToString())) as string;
                        text += $" (preset: {presetName ?? MissingText})";
                    }

                    break;
            }

            rules.Add(new SceneRuleInfo(row.Id, sceneBlockId, row.Kind, row.TargetId, row.PresetId, text));
        }

        return rules;
    }

    /// <summary>
    /// Creates a rule with a fresh id and returns that id.
    /// </summary>
    public Guid AddSceneRule(Guid sceneBlockId, SceneRuleKind kind, Guid targetId)
    {
        var ruleId = Guid.NewGuid();
        AddSceneRule(ruleId, sceneBlockId, kind, targetId);
        return ruleId;
    }

    /// <summary>
    /// Writes a rule without a preset; the insert replaces any existing row with this id, so the
    /// same id can be written again.
    /// </summary>
    public void AddSceneRule(Guid ruleId, Guid sceneBlockId, SceneRuleKind kind, Guid targetId)
    {
        using var connection = Open();
        InsertSceneRule(connection, ruleId, sceneBlockId, kind, targetId, null, true);
    }

    /// <summary>
    /// Adds a rule that includes the product with a named preset. A blank name does nothing. The
    /// preset is found by name, case ignored, or created for the product, and the rule is added
    /// only if the block lacks one with the same product and preset, so repeating the call adds
    /// nothing. It all runs in one transaction.
    /// </summary>
    public void AddSceneProductPresetRule(Guid sceneBlockId, Guid productId, string presetName)
    {
        var name = (presetName ?? "").Trim();
        if (name.Length == 0)
        {
            return;
        }

        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var presetId = LoadProductPresets(connection, productId)
            .FirstOrDefault(preset => string.Equals(preset.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
        if (presetId is null)
        {
            presetId = Guid.NewGuid();
            Execute(connection, "INSERT INTO presets (id, product_id, name) VALUES ($id, $product, $name)",
                ("$id", presetId.Value.ToString()), ("$product", productId.ToString()), ("$name", name));
        }

        var exists = Convert.ToInt64(Scalar(connection, """
            SELECT COUNT(*) FROM scene_rules
            WHERE block_id = $block AND kind = $kind AND target_id = $target AND preset_id = $preset
            """,
            ("$block", sceneBlockId.ToString()),
            ("$kind", SceneRuleKind.IncludeProduct.ToString()),
            ("$target", productId.ToString()),
            ("$preset", presetId.Value.ToString()))) > 0;
        if (!exists)
        {
            InsertSceneRule(connection, Guid.NewGuid(), sceneBlockId, SceneRuleKind.IncludeProduct, productId, presetId, false);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Deletes one rule by id; an unknown id changes nothing.
    /// </summary>
    public void DeleteSceneRule(Guid ruleId)
    {
        using var connection = Open();
        Execute(connection, "DELETE FROM scene_rules WHERE id = $id", ("$id", ruleId.ToString()));
    }

    // ---------------------------------------------------------------- decks

    public IReadOnlyList<DeckInfo> LoadDecks()
    {
        // Decks in sort order, with name breaking ties.
        using var connection = Open();
        using var command = Command(connection,
            "SELECT id, name, description FROM decks ORDER BY sort_order, name COLLATE NOCASE");
        using var reader = command.ExecuteReader();
        var decks = new List<DeckInfo>();
        while (reader.Read())
        {
            decks.Add(new DeckInfo(ReadGuid(reader, 0), reader.GetString(1), reader.GetString(2)));
        }

        return decks;
    }

    /// <summary>
    /// Every deck entry in one list, grouped by deck and ordered by position, with rowid as
    /// tie-break. A scene that no longer exists gets the (missing) text through COALESCE. An entry
    /// whose deck row is gone has a NULL deck sort_order, which SQLite sorts ahead of all numbers.
    /// </summary>
    public IReadOnlyList<DeckSceneInfo> LoadDeckScenes()
    {
        using var connection = Open();
        using var command = Command(connection, """
            SELECT ds.id, ds.deck_id, ds.scene_id, COALESCE(s.name, $missing), ds.position
            FROM deck_scenes ds
            LEFT JOIN scenes s ON s.id = ds.scene_id
            LEFT JOIN decks d ON d.id = ds.deck_id
            ORDER BY d.sort_order, ds.deck_id, ds.position, ds.rowid
            """, ("$missing", MissingText));
        using var reader = command.ExecuteReader();
        var deckScenes = new List<DeckSceneInfo>();
        while (reader.Read())
        {
            deckScenes.Add(new DeckSceneInfo(
                ReadGuid(reader, 0), ReadGuid(reader, 1), ReadGuid(reader, 2), reader.GetString(3), reader.GetInt32(4)));
        }

        return deckScenes;
    }

    /// <summary>
    /// Trims the name and stores an empty description; a known id is renamed in place.
    /// </summary>
    public void AddDeck(Guid deckId, string name)
    {
        using var connection = Open();
        InsertDeck(connection, deckId, (name ?? "").Trim(), "");
    }

    /// <summary>
    /// Writes name and description as given, with null stored as an empty string.
    /// </summary>
    public void SaveDeck(Guid deckId, string name, string description)
    {
        using var connection = Open();
        Execute(connection, "UPDATE decks SET name = $name, description = $description WHERE id = $id",
            ("$name", name ?? ""), ("$description", description ?? ""), ("$id", deckId.ToString()));
    }

    /// <summary>
    /// Adds the scene at the end of the deck under a fresh entry id and returns that id.
    /// </summary>
    public Guid AddSceneToDeck(Guid deckId, Guid sceneId)
    {
        var deckSceneId = Guid.NewGuid();
        AddSceneToDeck(deckSceneId, deckId, sceneId);
        return deckSceneId;
    }

    /// <summary>
    /// Deleting any row with this entry id first means writing a known id again moves the entry to
    /// the end of the deck, since the position is computed after the delete.
    /// </summary>
    public void AddSceneToDeck(Guid deckSceneId, Guid deckId, Guid sceneId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        Execute(connection, "DELETE FROM deck_scenes WHERE id = $id", ("$id", deckSceneId.ToString()));
        InsertDeckScene(connection, deckSceneId, deckId, sceneId);
        transaction.Commit();
    }

    /// <summary>
    /// Swaps an entry with its neighbour and rewrites the deck's positions as 0 to n - 1. Only the
    /// sign of direction counts: for order [A, B, C], moving B with direction -5 gives newIndex 0
    /// and order [B, A, C]. An unknown entry, a zero direction or a move past either end returns
    /// without writing.
    /// </summary>
    public void MoveDeckScene(Guid deckSceneId, Guid deckId, int direction)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var order = LoadDeckOrder(connection, deckId);
        var index = order.IndexOf(deckSceneId);
        var newIndex = index + Math.Sign(direction);
        if (index < 0 || newIndex == index || newIndex < 0 || newIndex >= order.Count)
        {
            return;
        }

        (order[index], order[newIndex]) = (order[newIndex], order[index]);
        WriteDeckOrder(connection, order);
        transaction.Commit();
    }

    /// <summary>
    /// Deletes a whole deck with its entries, or one entry followed by renumbering of the deck it
    /// was in, in one transaction.
    /// </summary>
    public void DeleteDeckNode(DeckNodeViewModel node)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        if (node.Kind == DeckNodeKind.Deck)
        {
            Execute(connection, "DELETE FROM deck_scenes WHERE deck_id = $id", ("$id", node.Id.ToString()));
            Execute(connection, "DELETE FROM decks WHERE id = $id", ("$id", node.Id.ToString()));
        }
        else
        {
            // The deck is read from the stored entry, with the node's deck id as fallback when the
            // entry is gone. Renumbering closes the gap: positions 0, 1, 2 with 1 removed become
            // 0, 1.
            var storedDeckId = Scalar(connection, "SELECT deck_id FROM deck_scenes WHERE id = $id",
                ("$id", node.Id.ToString())) as string;
            Execute(connection, "DELETE FROM deck_scenes WHERE id = $id", ("$id", node.Id.ToString()));
            RenumberDeck(connection, storedDeckId is not null && Guid.TryParse(storedDeckId, out var deckId) ? deckId : node.DeckId);
        }

        transaction.Commit();
    }

    // ---------------------------------------------------------------- backup import

    public LibraryImportPreview PreviewLibraryImport(string filePath)
    {
        // Reads and matches the backup exactly as the import does but writes nothing, so the
        // counts equal what ImportLibraryBackup reports.
        var backup = ReadBackup(filePath);
        using var connection = Open();
        var matches = MatchBackupProducts(connection, backup);
        return BuildPreview(backup, matches);
    }

    /// <summary>
    /// Adds a backup to the library without removing anything, in one transaction; if any step
    /// throws, nothing is committed. Products are matched or inserted first, so later steps can
    /// translate product ids through productIdMap. Returns the same counts as the preview.
    /// </summary>
    public LibraryImportPreview ImportLibraryBackup(string filePath)
    {
        var backup = ReadBackup(filePath);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var matches = MatchBackupProducts(connection, backup);
        var preview = BuildPreview(backup, matches);

        // Products: every backup id maps to the id it has after the import.
        var productIdMap = new Dictionary<Guid, Guid>();
        foreach (var product in backup.Products)
        {
            // A matched product keeps the library's row; only its blank text fields take the
            // backup's values.
            if (matches.TryGetValue(product.Id, out var existingId))
            {
                productIdMap[product.Id] = existingId;
                FillBlankProductFields(connection, existingId, product.Row);
            }
            else
            {
                // The backup id is kept unless it is empty or already taken by a stored product.
                var newId = product.Id == Guid.Empty || ProductExists(connection, product.Id) ? Guid.NewGuid() : product.Id;
                productIdMap[product.Id] = newId;
                // The host is set in a second pass, once every backup product has its final id.
                InsertProduct(connection, newId, product.Row with { HostProductId = null });
            }
        }

        foreach (var product in backup.Products)
        {
            // Only inserted products get a host here; the host goes through the id map, and a host
            // absent from the backup is stored as its raw id.
            if (!matches.ContainsKey(product.Id) && product.Row.HostProductId is Guid hostId)
            {
                Execute(connection, "UPDATE products SET host_product_id = $host WHERE id = $id",
                    ("$host", productIdMap.GetValueOrDefault(hostId, hostId).ToString()),
                    ("$id", productIdMap[product.Id].ToString()));
            }
        }

        // Installations: a path already in the library is left where it is.
        foreach (var product in backup.Products)
        {
            foreach (var installation in product.Installations)
            {
                // Existing paths are checked against the table, so a path repeated inside the
                // backup is added once. Dates, the missing flag and, when free, the id come from
                // the backup.
                if (installation.FilePath.Length == 0 || Scalar(connection,
                        "SELECT 1 FROM installations WHERE file_path = $path", ("$path", installation.FilePath)) is not null)
                {
                    continue;
                }

                var installationId = installation.Id == Guid.Empty || Scalar(connection,
                    "SELECT 1 FROM installations WHERE id = $id", ("$id", installation.Id.ToString())) is not null
                    ? Guid.NewGuid()
                    : installation.Id;
                InsertInstallation(connection, installationId, productIdMap[product.Id], installation,
                    FormatDate(installation.DateDiscovered), FormatDate(installation.LastSeen), installation.IsMissing);
            }
        }

        // Categories keep their ids and parents; an id already present is left as it is.
        foreach (var category in backup.Categories)
        {
            Execute(connection, """
                INSERT OR IGNORE INTO categories (id, parent_id, name, sort_order)
                VALUES ($id, $parent, $name, $sortOrder)
                """,
                ("$id", category.Id.ToString()),
                ("$parent", category.ParentId?.ToString()),
                ("$name", category.Name),
                ("$sortOrder", category.SortOrder));
        }

        // Backup tag id to library tag id, used to translate tag rules further down.
        var tagIdMap = new Dictionary<Guid, Guid>();
        foreach (var product in backup.Products)
        {
            var productId = productIdMap[product.Id].ToString();
            foreach (var categoryId in product.CategoryIds)
            {
                // Links are added only for categories that exist after the category step above.
                if (Scalar(connection, "SELECT 1 FROM categories WHERE id = $id", ("$id", categoryId.ToString())) is not null)
                {
                    Execute(connection, "INSERT OR IGNORE INTO product_categories (product_id, category_id) VALUES ($product, $category)",
                        ("$product", productId), ("$category", categoryId.ToString()));
                }
            }

            foreach (var (tagId, tagName) in product.Tags)
            {
                // Tags are matched by name, so a backup tag whose name already exists maps to the
                // library's id, and the map records that id.
                var tag = GetOrCreateTag(connection, tagName, tagId);
                if (tagId != Guid.Empty)
                {
                    tagIdMap[tagId] = tag.Id;
                }

                Execute(connection, "INSERT OR IGNORE INTO product_tags (product_id, tag_id) VALUES ($product, $tag)",
                    ("$product", productId), ("$tag", tag.Id.ToString()));
            }
        }

        // Scenes, blocks and rules are added when their ids are new.
        foreach (var scene in backup.Scenes)
        {
            if (Scalar(connection, "SELECT 1 FROM scenes WHERE id = $id", ("$id", scene.Id.ToString())) is null)
            {
                InsertScene(connection, scene.Id, scene.Name, scene.Description);
            }
        }

        // Blocks are inserted with OR IGNORE, so an existing block id keeps its stored values.
        foreach (var block in backup.Blocks)
        {
            InsertSceneBlock(connection, block.Id, block.SceneId, block.ParentBlockId, block.Name, block.SortOrder, block.MatchMode, false);
            foreach (var rule in block.Rules)
            {
                if (Scalar(connection, "SELECT 1 FROM scene_rules WHERE id = $id", ("$id", rule.Id.ToString())) is not null)
                {
                    continue;
                }

                // Tag targets go through the tag map, category targets keep their ids as
                // categories did, and product targets are resolved by id map, existing id or name.
                // Imported rules carry no preset.
                var targetId = rule.Kind switch
                {
                    SceneRuleKind.IncludeTag => tagIdMap.GetValueOrDefault(rule.TargetId, rule.TargetId),
                    SceneRuleKind.IncludeCategory => rule.TargetId,
                    _ => ResolveImportedProductTarget(connection, productIdMap, rule)
                };
                InsertSceneRule(connection, rule.Id, block.Id, rule.Kind, targetId, null, false);
            }
        }

        foreach (var deck in backup.Decks)
        {
            if (Scalar(connection, "SELECT 1 FROM decks WHERE id = $id", ("$id", deck.Id.ToString())) is null)
            {
                InsertDeck(connection, deck.Id, deck.Name, deck.Description);
            }

            foreach (var deckScene in deck.Scenes)
            {
                // An entry is added only when its id is new and its scene exists; new entries are
                // appended in the order ReadBackup sorted them.
                if (Scalar(connection, "SELECT 1 FROM deck_scenes WHERE id = $id", ("$id", deckScene.Id.ToString())) is null
                    && Scalar(connection, "SELECT 1 FROM scenes WHERE id = $id", ("$id", deckScene.SceneId.ToString())) is not null)
                {
                    InsertDeckScene(connection, deckScene.Id, deck.Id, deckScene.SceneId);
                }
            }
        }

        transaction.Commit();
        return preview;
    }

    // ---------------------------------------------------------------- helpers: connection and SQL

    private SqliteConnection Open()
    {
        // Every call opens a new connection that the caller disposes; ReadWriteCreate creates the
        // file when it is absent.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        // CreateCommand picks up the connection's open transaction, if there is one.
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is bound as DBNull so SQLite receives NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    /// <summary>
    /// Returns the number of rows changed.
    /// </summary>
    private static int Execute(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first column of the first row, or null both when there is no row and when the
    /// value is NULL; the SELECT 1 existence checks elsewhere rely on this.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        var value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>
    /// Text that is not a GUID reads as Guid.Empty.
    /// </summary>
    private static Guid ReadGuid(SqliteDataReader reader, int ordinal) =>
        Guid.TryParse(reader.GetString(ordinal), out var id) ? id : Guid.Empty;

    /// <summary>
    /// NULL or unparseable text reads as null.
    /// </summary>
    private static Guid? ReadNullableGuid(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) || !Guid.TryParse(reader.GetString(ordinal), out var id) ? null : id;

    /// <summary>
    /// Round-trip ISO 8601 text keeps the DateTime kind, which ParseDate restores with
    /// RoundtripKind.
    /// </summary>
    private static string FormatDate(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null or unparseable text gives default(DateTime).
    /// </summary>
    private static DateTime ParseDate(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : default;

    /// <summary>
    /// Parses names case-insensitively; IsDefined rejects numbers with no named member, so text
    /// such as 99 falls back as well.
    /// </summary>
    private static T ParseEnum<T>(string? text, T fallback)
        where T : struct, Enum =>
        Enum.TryParse<T>(text, true, out var value) && Enum.IsDefined(value) ? value : fallback;

    // ---------------------------------------------------------------- helpers: rows

    private sealed record ProductRow(
        string Name,
        string Vendor,
        string Alias,
        string Description,
        string UseCase,
        string ProductUrl,
        string ImagePath,
        bool IsFavorite,
        bool IsHidden,
        Guid? HostProductId);

    /// <summary>
    /// Category row as read by LoadCategoryRows, used to build the tree and path text.
    /// </summary>
    private sealed record CategoryRow(Guid Id, Guid? ParentId, string Name);

    /// <summary>
    /// Inserts a product with only name, vendor and host set; other text is empty and both flags
    /// are off.
    /// </summary>
    private static void InsertProduct(SqliteConnection connection, Guid id, string name, string vendor, Guid? hostProductId) =>
        InsertProduct(connection, id, new ProductRow(name, vendor, "", "", "", "", "", false, false, hostProductId));

    /// <summary>
    /// A plain INSERT, so an id already present fails with a primary key error; callers pass fresh
    /// or checked ids.
    /// </summary>
    private static void InsertProduct(SqliteConnection connection, Guid id, ProductRow row)
    {
        Execute(connection, """
            INSERT INTO products
                (id, name, vendor, alias, description, use_case, product_url, image_path, is_favorite, is_hidden, host_product_id)
            VALUES ($id, $name, $vendor, $alias, $description, $useCase, $productUrl, $imagePath, $isFavorite, $isHidden, $host)
            """,
            ("$id", id.ToString()),
            ("$name", row.Name),
            ("$vendor", row.Vendor),
            ("$alias", row.Alias),
            ("$description", row.Description),
            ("$useCase", row.UseCase),
            ("$productUrl", row.ProductUrl),
            ("$imagePath", row.ImagePath),
            ("$isFavorite", row.IsFavorite ? 1 : 0),
            ("$isHidden", row.IsHidden ? 1 : 0),
            ("$host", row.HostProductId?.ToString()));
    }

    /// <summary>
    /// True when a product row with this id exists.
    /// </summary>
    private static bool ProductExists(SqliteConnection connection, Guid id) =>
        Scalar(connection, "SELECT 1 FROM products WHERE id = $id", ("$id", id.ToString())) is not null;

    /// <summary>
    /// Reads the product's own columns; returns null when no row has this id.
    /// </summary>
    private static ProductRow? LoadProductRow(SqliteConnection connection, Guid id)
    {
        using var command = Command(connection, """
            SELECT name, vendor, alias, description, use_case, product_url, image_path, is_favorite, is_hidden, host_product_id
            FROM products WHERE id = $id
            """, ("$id", id.ToString()));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new ProductRow(
            reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
            reader.GetString(5), reader.GetString(6), reader.GetInt64(7) != 0, reader.GetInt64(8) != 0,
            ReadNullableGuid(reader, 9));
    }

    /// <summary>
    /// Copies each text field of <paramref name="source"/> into the product where the product's own value is blank.
    /// </summary>
    private static void FillBlankProductFields(SqliteConnection connection, Guid productId, ProductRow source)
    {
        // TRIM makes whitespace-only values count as blank. Favorite, hidden and host are left
        // alone.
        Execute(connection, """
            UPDATE products SET
                name = CASE WHEN TRIM(name) = '' THEN $name ELSE name END,
                vendor = CASE WHEN TRIM(vendor) = '' THEN $vendor ELSE vendor END,
                alias = CASE WHEN TRIM(alias) = '' THEN $alias ELSE alias END,
                description = CASE WHEN TRIM(description) = '' THEN $description ELSE description END,
                use_case = CASE WHEN TRIM(use_case) = '' THEN $useCase ELSE use_case END,
                product_url = CASE WHEN TRIM(product_url) = '' THEN $productUrl ELSE product_url END,
                image_path = CASE WHEN TRIM(image_path) = '' THEN $imagePath ELSE image_path END
            WHERE id = $id
            """,
            ("$name", source.Name),
            ("$vendor", source.Vendor),
            ("$alias", source.Alias),
            ("$description", source.Description),
            ("$useCase", source.UseCase),
            ("$productUrl", source.ProductUrl),
            ("$imagePath", source.ImagePath),
            ("$id", productId.ToString()));
    }

    /// <summary>
    /// Dates and the missing flag are passed in because the scan and the import supply them
    /// differently. A duplicate file_path breaks the UNIQUE constraint, so callers skip known paths
    /// first.
    /// </summary>
    private static void InsertInstallation(
        SqliteConnection connection,
        Guid id,
        Guid productId,
        PluginInstallation installation,
        string dateDiscovered,
        string lastSeen,
        bool isMissing)
    {
        Execute(connection, """
            INSERT INTO installations
                (id, product_id, name, vendor, version, architecture, format, file_path, date_discovered, last_seen, is_missing)
            VALUES ($id, $product, $name, $vendor, $version, $architecture, $format, $path, $discovered, $lastSeen, $missing)
            """,
            ("$id", id.ToString()),
            ("$product", productId.ToString()),
            ("$name", installation.Name ?? ""),
            ("$vendor", installation.Vendor ?? ""),
            ("$version", installation.Version ?? ""),
            ("$architecture", installation.Architecture ?? ""),
            ("$format", installation.Format.ToString()),
            ("$path", installation.FilePath),
            ("$discovered", dateDiscovered),
            ("$lastSeen", lastSeen),
            ("$missing", isMissing ? 1 : 0));
    }

    /// <summary>
    /// All categories keyed by id; a repeated id keeps the last row read.
    /// </summary>
    private static Dictionary<Guid, CategoryRow> LoadCategoryRows(SqliteConnection connection)
    {
        using var command = Command(connection, "SELECT id, parent_id, name FROM categories");
        using var reader = command.ExecuteReader();
        var rows = new Dictionary<Guid, CategoryRow>();
        while (reader.Read())
        {
            var row = new CategoryRow(ReadGuid(reader, 0), ReadNullableGuid(reader, 1), reader.GetString(2));
            rows[row.Id] = row;
        }

        return rows;
    }

    /// <summary>
    /// Builds the path from the root down: names are collected walking up parent ids, then
    /// reversed. For Leaf under Child under Root it collects Leaf, Child, Root and returns Root /
    /// Child / Leaf. A parent id not in the rows ends the walk there. Returns null only when the id
    /// itself is unknown.
    /// </summary>
    private static string? CategoryPath(Dictionary<Guid, CategoryRow> rows, Guid id)
    {
        if (!rows.ContainsKey(id))
        {
            return null;
        }

        var names = new List<string>();
        Guid? current = id;
        while (current is Guid currentId && rows.TryGetValue(currentId, out var row))
        {
            names.Add(row.Name);
            current = row.ParentId;
        }

        names.Reverse();
        return string.Join(" / ", names);
    }

    /// <summary>
    /// Falls back in steps: an absent product gives (missing), a blank name gives the first
    /// non-blank installation name by path, and none of those gives Unnamed plugin.
    /// </summary>
    private static string ProductDisplayName(SqliteConnection connection, Guid productId)
    {
        if (Scalar(connection, "SELECT name FROM products WHERE id = $id", ("$id", productId.ToString())) is not string name)
        {
            return MissingText;
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            return name.Trim();
        }

        var installationName = Scalar(connection,
            "SELECT name FROM installations WHERE product_id = $id AND TRIM(name) <> '' ORDER BY file_path LIMIT 1",
            ("$id", productId.ToString())) as string;
        return installationName ?? "Unnamed plugin";
    }

    /// <summary>
    /// Runs a query returning id and name columns and reads each row as a tag.
    /// </summary>
    private static List<TagInfo> ReadTags(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, sql, parameters);
        using var reader = command.ExecuteReader();
        var tags = new List<TagInfo>();
        while (reader.Read())
        {
            tags.Add(new TagInfo(ReadGuid(reader, 0), reader.GetString(1)));
        }

        return tags;
    }

    /// <summary>
    /// Finds the tag by name (case-insensitive) or creates it, with <paramref name="preferredId"/> when that id is free.
    /// </summary>
    private static TagInfo GetOrCreateTag(SqliteConnection connection, string name, Guid? preferredId)
    {
        // The name column is declared COLLATE NOCASE, so this equality ignores case and the stored
        // spelling is what comes back.
        var existing = ReadTags(connection, "SELECT id, name FROM tags WHERE name = $name", ("$name", name));
        if (existing.Count > 0)
        {
            return existing[0];
        }

        var id = preferredId is Guid preferred && preferred != Guid.Empty
            && Scalar(connection, "SELECT 1 FROM tags WHERE id = $id", ("$id", preferred.ToString())) is null
            ? preferred
            : Guid.NewGuid();
        Execute(connection, "INSERT INTO tags (id, name) VALUES ($id, $name)", ("$id", id.ToString()), ("$name", name));
        return new TagInfo(id, name);
    }

    /// <summary>
    /// Reads on the given connection, so callers inside a transaction see their own uncommitted
    /// changes.
    /// </summary>
    private static List<PluginPresetInfo> LoadProductPresets(SqliteConnection connection, Guid productId)
    {
        using var command = Command(connection,
            "SELECT id, product_id, name FROM presets WHERE product_id = $product ORDER BY name COLLATE NOCASE",
            ("$product", productId.ToString()));
        using var reader = command.ExecuteReader();
        var presets = new List<PluginPresetInfo>();
        while (reader.Read())
        {
            presets.Add(new PluginPresetInfo(ReadGuid(reader, 0), ReadGuid(reader, 1), reader.GetString(2)));
        }

        return presets;
    }

    /// <summary>
    /// A new scene goes after all others: sort_order is one past the highest, so the first scene
    /// gets 0.
    /// </summary>
    private static void InsertScene(SqliteConnection connection, Guid id, string name, string description)
    {
        // Re-adding a known id (redo) renames it and keeps its description and place.
        Execute(connection, """
            INSERT INTO scenes (id, name, description, sort_order)
            VALUES ($id, $name, $description, (SELECT COALESCE(MAX(sort_order), -1) + 1 FROM scenes))
            ON CONFLICT (id) DO UPDATE SET name = excluded.name
            """,
            ("$id", id.ToString()), ("$name", name), ("$description", description));
    }

    /// <summary>
    /// Only the conflict keyword is interpolated, and all values stay parameters; REPLACE
    /// overwrites a block with the same id, IGNORE keeps the stored one.
    /// </summary>
    private static void InsertSceneBlock(
        SqliteConnection connection,
        Guid id,
        Guid sceneId,
        Guid? parentBlockId,
        string name,
        int sortOrder,
        SceneBlockMatchMode matchMode,
        bool replace)
    {
        Execute(connection, $"""
            INSERT OR {(replace ? "REPLACE" : "IGNORE")} INTO scene_blocks (id, scene_id, parent_block_id, name, sort_order, match_mode)
            VALUES ($id, $scene, $parent, $name, $sortOrder, $mode)
            """,
            ("$id", id.ToString()),
            ("$scene", sceneId.ToString()),
            ("$parent", parentBlockId?.ToString()),
            ("$name", name),
            ("$sortOrder", sortOrder),
            ("$mode", matchMode.ToString()));
    }

    /// <summary>
    /// sort_order is one past the highest across all rules rather than per block, starting at 1 on
    /// an empty table, which still orders the rules of any one block by insertion.
    /// </summary>
    private static void InsertSceneRule(
        SqliteConnection connection,
        Guid id,
        Guid blockId,
        SceneRuleKind kind,
        Guid targetId,
        Guid? presetId,
        bool replace)
    {
        Execute(connection, $"""
            INSERT OR {(replace ? "REPLACE" : "IGNORE")} INTO scene_rules (id, block_id, kind, target_id, preset_id, sort_order)
            VALUES ($id, $block, $kind, $target, $preset, (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM scene_rules))
            """,
            ("$id", id.ToString()),
            ("$block", blockId.ToString()),
            ("$kind", kind.ToString()),
            ("$target", targetId.ToString()),
            ("$preset", presetId?.ToString()));
    }

    /// <summary>
    /// Appends after all decks by sort_order; a known id is only renamed, keeping its description
    /// and place.
    /// </summary>
    private static void InsertDeck(SqliteConnection connection, Guid id, string name, string description)
    {
        Execute(connection, """
            INSERT INTO decks (id, name, description, sort_order)
            VALUES ($id, $name, $description, (SELECT COALESCE(MAX(sort_order), -1) + 1 FROM decks))
            ON CONFLICT (id) DO UPDATE SET name = excluded.name
            """,
            ("$id", id.ToString()), ("$name", name), ("$description", description));
    }

    /// <summary>
    /// Appends at the end of the given deck: position is one past that deck's highest, or 0 for an
    /// empty deck.
    /// </summary>
    private static void InsertDeckScene(SqliteConnection connection, Guid id, Guid deckId, Guid sceneId)
    {
        Execute(connection, """
            INSERT INTO deck_scenes (id, deck_id, scene_id, position)
            VALUES ($id, $deck, $scene, (SELECT COALESCE(MAX(position), -1) + 1 FROM deck_scenes WHERE deck_id = $deck))
            """,
            ("$id", id.ToString()), ("$deck", deckId.ToString()), ("$scene", sceneId.ToString()));
    }

    /// <summary>
    /// Entry ids of one deck in display order; rowid breaks ties between equal positions.
    /// </summary>
    private static List<Guid> LoadDeckOrder(SqliteConnection connection, Guid deckId)
    {
        using var command = Command(connection,
            "SELECT id FROM deck_scenes WHERE deck_id = $deck ORDER BY position, rowid", ("$deck", deckId.ToString()));
        using var reader = command.ExecuteReader();
        var order = new List<Guid>();
        while (reader.Read())
        {
            order.Add(ReadGuid(reader, 0));
        }

        return order;
    }

    /// <summary>
    /// Rewrites positions densely as 0 to n - 1 in list order.
    /// </summary>
    private static void WriteDeckOrder(SqliteConnection connection, List<Guid> order)
    {
        for (var position = 0; position < order.Count; position++)
        {
            Execute(connection, "UPDATE deck_scenes SET position = $position WHERE id = $id",
                ("$position", position), ("$id", order[position].ToString()));
        }
    }

    /// <summary>
    /// Reloads and rewrites a deck's order, closing gaps left by deletes.
    /// </summary>
    private static void RenumberDeck(SqliteConnection connection, Guid deckId) =>
        WriteDeckOrder(connection, LoadDeckOrder(connection, deckId));

    // ---------------------------------------------------------------- helpers: backup

    private sealed record BackupProduct(
        Guid Id,
        ProductRow Row,
        List<Guid> CategoryIds,
        List<(Guid Id, string Name)> Tags,
        List<PluginInstallation> Installations);

    /// <summary>
    /// SortOrder is the category's index among its siblings in the backup.
    /// </summary>
    private sealed record BackupCategory(Guid Id, Guid? ParentId, string Name, int SortOrder);

    private sealed record BackupScene(Guid Id, string Name, string Description);

    private sealed record BackupBlock(
        Guid Id,
        Guid SceneId,
        Guid? ParentBlockId,
        string Name,
        int SortOrder,
        SceneBlockMatchMode MatchMode,
        List<BackupRule> Rules);

    /// <summary>
    /// NormalizedProductName lets a product rule be resolved by name when its target id is found
    /// nowhere.
    /// </summary>
    private sealed record BackupRule(Guid Id, SceneRuleKind Kind, Guid TargetId, string? NormalizedProductName);

    /// <summary>
    /// Scenes holds entry id and scene id pairs, already sorted into deck order.
    /// </summary>
    private sealed record BackupDeck(Guid Id, string Name, string Description, List<(Guid Id, Guid SceneId)> Scenes);

    private sealed record LibraryBackup(
        List<BackupProduct> Products,
        List<BackupCategory> Categories,
        List<BackupScene> Scenes,
        List<BackupBlock> Blocks,
        List<BackupDeck> Decks);

    /// <summary>
    /// Parses the whole backup into records before anything is written. A missing file or invalid
    /// JSON throws from the library calls, and a root that is not an object throws JsonException.
    /// Property names match regardless of case, and absent or wrongly typed values fall back to
    /// empty, false, null or the current time.
    /// </summary>
    private static LibraryBackup ReadBackup(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The file is not a library backup.");
        }

        var products = new List<BackupProduct>();
        var seenProductIds = new HashSet<Guid>();
        foreach (var item in JsonItems(root, "Products"))
        {
            // A product without a usable id gets a fresh one; a repeated id keeps only its first
            // entry.
            var id = JsonGuid(item, "Id") ?? Guid.NewGuid();
            if (!seenProductIds.Add(id))
            {
                continue;
            }

            // A blank Name falls back to DisplayName.
            var name = JsonString(item, "Name");
            if (string.IsNullOrWhiteSpace(name))
            {
                name = JsonString(item, "DisplayName");
            }

            var row = new ProductRow(
                name,
                JsonString(item, "Vendor"),
                JsonString(item, "Alias"),
                JsonString(item, "Description"),
                JsonString(item, "UseCase"),
                JsonString(item, "ProductUrl"),
                JsonString(item, "ImagePath"),
                JsonBool(item, "IsFavorite"),
                JsonBool(item, "IsHidden"),
                JsonGuid(item, "HostProductId"));
            // Category links without a valid id are dropped, and duplicates are removed.
            var categoryIds = JsonItems(item, "categories")
                .Select(category => JsonGuid(category, "Id"))
                .OfType<Guid>()
                .Distinct()
                .ToList();
            // Tags with blank names are dropped; a missing tag id becomes Guid.Empty, so the
            // import creates or finds the tag by name alone.
            var tags = JsonItems(item, "tags")
                .Select(tag => (Id: JsonGuid(tag, "Id") ?? Guid.Empty, Name: JsonString(tag, "Name").Trim()))
                .Where(tag => tag.Name.Length > 0)
                .ToList();
            var installations = JsonItems(item, "installations")
                .Select(installation => new PluginInstallation
                {
                    Id = JsonGuid(installation, "Id") ?? Guid.Empty,
                    Name = JsonString(installation, "Name"),
                    Vendor = JsonString(installation, "Vendor"),
                    Version = JsonString(installation, "Version"),
                    Architecture = JsonString(installation, "Architecture"),
                    Format = ParseEnum(JsonString(installation, "Format"), PluginFormat.Unknown),
                    FilePath = JsonString(installation, "FilePath"),
                    DateDiscovered = JsonDate(installation, "DateDiscovered"),
                    LastSeen = JsonDate(installation, "LastSeen"),
                    IsMissing = JsonBool(installation, "IsMissing")
                })
                .ToList();
            products.Add(new BackupProduct(id, row, categoryIds, tags, installations));
        }

        var categories = new List<BackupCategory>();
        var seenCategoryIds = new HashSet<Guid>();
        // Walks the category tree depth first, giving each item its parent's id and its index
        // among its siblings as sort order. An item without an id, or with one already seen
        // anywhere, is skipped together with its children.
        void AddCategories(IEnumerable<JsonElement> items, Guid? parentId)
        {
            var sortOrder = 0;
            foreach (var item in items)
            {
                if (JsonGuid(item, "Id") is not Guid id || !seenCategoryIds.Add(id))
                {
                    continue;
                }

                categories.Add(new BackupCategory(id, parentId, JsonString(item, "Name"), sortOrder++));
                AddCategories(JsonItems(item, "children"), id);
            }
        }

        AddCategories(JsonItems(root, "Categories"), null);

        var scenes = new List<BackupScene>();
        var blocks = new List<BackupBlock>();
        var seenBlockIds = new HashSet<Guid>();
        // Same walk for the blocks of one scene; a rule is kept only with its own id, a target id
        // and a kind naming a defined member.
        void AddBlocks(IEnumerable<JsonElement> items, Guid sceneId, Guid? parentBlockId)
        {
            var sortOrder = 0;
            foreach (var item in items)
            {
                if (JsonGuid(item, "Id") is not Guid id || !seenBlockIds.Add(id))
                {
                    continue;
                }

                var rules = new List<BackupRule>();
                foreach (var rule in JsonItems(item, "rules"))
                {
                    if (JsonGuid(rule, "Id") is Guid ruleId
                        && JsonGuid(rule, "TargetId") is Guid targetId
                        && Enum.TryParse<SceneRuleKind>(JsonString(rule, "Kind"), true, out var kind)
                        && Enum.IsDefined(kind))
                    {
                        rules.Add(new BackupRule(ruleId, kind, targetId, JsonString(rule, "NormalizedProductName")));
                    }
                }

                blocks.Add(new BackupBlock(id, sceneId, parentBlockId, JsonString(item, "Name"), sortOrder++,
                    ParseEnum(JsonString(item, "MatchMode"), SceneBlockMatchMode.All), rules));
                AddBlocks(JsonItems(item, "children"), sceneId, id);
            }
        }

        foreach (var item in JsonItems(root, "Scenes"))
        {
            // A scene without an id or with a repeated id is skipped along with its blocks.
            if (JsonGuid(item, "Id") is not Guid id || scenes.Any(scene => scene.Id == id))
            {
                continue;
            }

            scenes.Add(new BackupScene(id, JsonString(item, "Name"), JsonString(item, "Description")));
            AddBlocks(JsonItems(item, "children"), id, null);
        }

        var decks = new List<BackupDeck>();
        foreach (var item in JsonItems(root, "Decks"))
        {
            if (JsonGuid(item, "Id") is not Guid id || decks.Any(deck => deck.Id == id))
            {
                continue;
            }

            // Entries need both ids and are placed by Position, or by array index when Position is
            // absent. For positions 2, none and 0 the keys are 2, 1 and 0, giving the reverse of
            // the array order. OrderBy is stable, so equal keys keep array order.
            var deckScenes = JsonItems(item, "children")
                .Select((child, index) => (Id: JsonGuid(child, "Id"), SceneId: JsonGuid(child, "SceneId"),
                    Position: JsonInt(child, "Position") ?? index))
                .Where(child => child.Id is not null && child.SceneId is not null)
                .OrderBy(child => child.Position)
                .Select(child => (child.Id!.Value, child.SceneId!.Value))
                .ToList();
            decks.Add(new BackupDeck(id, JsonString(item, "Name"), JsonString(item, "Description"), deckScenes));
        }

        return new LibraryBackup(products, categories, scenes, blocks, decks);
    }

    /// <summary>
    /// Backup product id to the id of the existing product it matches: same id first, else same normalized name.
    /// </summary>
    private static Dictionary<Guid, Guid> MatchBackupProducts(SqliteConnection connection, LibraryBackup backup)
    {
        // Standalone and hosted products are indexed by normalized name separately, so a backup
        // product only matches one of the same kind, and hosted names match regardless of host.
        // With rowid order and TryAdd, the oldest product wins a shared name. Unmatched products
        // are absent from the result.
        var existingIds = new HashSet<Guid>();
        var standaloneByName = new Dictionary<string, Guid>(StringComparer.Ordinal);
        var hostedByName = new Dictionary<string, Guid>(StringComparer.Ordinal);
        using (var command = Command(connection, "SELECT id, name, host_product_id FROM products ORDER BY rowid"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var id = ReadGuid(reader, 0);
                existingIds.Add(id);
                var key = PluginProduct.NormalizeName(reader.GetString(1));
                if (key.Length > 0)
                {
                    (reader.IsDBNull(2) ? standaloneByName : hostedByName).TryAdd(key, id);
                }
            }
        }

        var matches = new Dictionary<Guid, Guid>();
        foreach (var product in backup.Products)
        {
            if (existingIds.Contains(product.Id))
            {
                matches[product.Id] = product.Id;
                continue;
            }

            var key = PluginProduct.NormalizeName(product.Row.Name);
            var byName = product.Row.HostProductId is null ? standaloneByName : hostedByName;
            if (key.Length > 0 && byName.TryGetValue(key, out var existingId))
            {
                matches[product.Id] = existingId;
            }
        }

        return matches;
    }

    /// <summary>
    /// Counts, in order: backup products, matched, new (total minus matched), installations,
    /// categories, distinct tag names ignoring case, scenes and decks. The installation count
    /// includes ones the import will skip.
    /// </summary>
    private static LibraryImportPreview BuildPreview(LibraryBackup backup, Dictionary<Guid, Guid> matches) => new(
        backup.Products.Count,
        matches.Count,
        backup.Products.Count - matches.Count,
        backup.Products.Sum(product => product.Installations.Count),
        backup.Categories.Count,
        backup.Products.SelectMany(product => product.Tags).Select(tag => tag.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
        backup.Scenes.Count,
        backup.Decks.Count);

    /// <summary>
    /// Tries the backup-to-library map, then an id already in the library, then the first
    /// standalone product by rowid with the same normalized name. Failing all three, the raw id is
    /// returned, which LoadSceneRules later shows as (missing).
    /// </summary>
    private static Guid ResolveImportedProductTarget(SqliteConnection connection, Dictionary<Guid, Guid> productIdMap, BackupRule rule)
    {
        if (productIdMap.TryGetValue(rule.TargetId, out var mapped))
        {
            return mapped;
        }

        if (ProductExists(connection, rule.TargetId))
        {
            return rule.TargetId;
        }

        // The product is in neither the backup nor the library under that id; try its name.
        var key = PluginProduct.NormalizeName(rule.NormalizedProductName);
        if (key.Length > 0)
        {
            using var command = Command(connection, "SELECT id, name FROM products WHERE host_product_id IS NULL ORDER BY rowid");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (PluginProduct.NormalizeName(reader.GetString(1)) == key)
                {
                    return ReadGuid(reader, 0);
                }
            }
        }

        return rule.TargetId;
    }

    /// <summary>
    /// A missing or non-array property yields no items.
    /// </summary>
    private static IEnumerable<JsonElement> JsonItems(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    /// <summary>
    /// Tries the exact name first, then the first name equal ignoring case. A non-object element
    /// gives null.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (element.TryGetProperty(name, out var exact))
        {
            return exact;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Anything but a JSON string gives an empty string.
    /// </summary>
    private static string JsonString(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() ?? "" : "";

    /// <summary>
    /// Guid.Empty is treated like a missing or malformed value and gives null.
    /// </summary>
    private static Guid? JsonGuid(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value && value.TryGetGuid(out var id) && id != Guid.Empty
            ? id
            : null;

    /// <summary>
    /// Only the literal true counts; strings and numbers give false.
    /// </summary>
    private static bool JsonBool(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.True };

    /// <summary>
    /// Non-numbers and values outside the Int32 range give null.
    /// </summary>
    private static int? JsonInt(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// A missing or unparseable date gives the current UTC time.
    /// </summary>
    private static DateTime JsonDate(JsonElement element, string name) =>
        Property(element, name) is { ValueKind: JsonValueKind.String } value && value.TryGetDateTime(out var date)
            ? date
            : DateTime.UtcNow;
}
