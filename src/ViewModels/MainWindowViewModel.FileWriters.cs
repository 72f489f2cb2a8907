/*
 * Builds export files from the view model's decks, scenes and plugins: a zipped DAW project
 * scaffold, indented JSON, UTF-8 text and a minimal hand-assembled PDF. The DAW path starts at the
 * selected deck node and turns scenes and their nested blocks into a tree of DawProjectGroup
 * records holding filtered, sorted plugins. WriteDawProjectFile then serializes that tree into
 * metadata.xml and project.xml inside a new zip archive. One DawProjectIdGenerator is threaded
 * through every XML builder, while a shared lane list and a ref color index collect per-track
 * state during the recursion. The PDF writer wraps, paginates and escapes text itself and computes
 * byte offsets for its cross-reference table.
 */
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PluginBrowser.Models;
using PluginBrowser.Services;

namespace PluginBrowser.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Three outcomes: nothing selected gives an empty list, a scene reference gives one top
        /// group named after its deck that wraps that single scene, and any other node is treated
        /// as a deck whose children are scene references.
        /// </summary>
        private IReadOnlyList<DawProjectGroup> BuildDawProjectGroupsForSelectedDeckNode()
        {
            if (SelectedDeckNode == null)
            {
                return Array.Empty<DawProjectGroup>();
            }

            if (SelectedDeckNode.Kind == DeckNodeKind.SceneReference)
            {
                // The deck lookup can fail, in which case the wrapper group falls back to the name
                // "Scene Deck".
                var deck = Decks.FirstOrDefault(candidate => candidate.Id == SelectedDeckNode.DeckId);
                var sceneGroup = BuildDawProjectGroupForDeckSceneReference(SelectedDeckNode);
                // A scene reference without a SceneId yields null here, so the export then
                // contains no groups at all.
                return sceneGroup != null
                    ? [new DawProjectGroup(deck?.Name ?? "Scene Deck", [], [sceneGroup])]
                    : [];
            }

            // OfType drops the nulls returned for children without a scene id, so those vanish
            // silently; references to scenes that no longer exist still appear as empty groups.
            var sceneGroups = SelectedDeckNode.Children
                .Select(BuildDawProjectGroupForDeckSceneReference)
                .OfType<DawProjectGroup>()
                .ToList();

            return [new DawProjectGroup(SelectedDeckNode.Name, [], sceneGroups)];
        }

        /// <summary>
        /// Returns null only when the reference carries no scene id; every other case produces a
        /// group.
        /// </summary>
        private DawProjectGroup? BuildDawProjectGroupForDeckSceneReference(DeckNodeViewModel sceneReference)
        {
            if (sceneReference.SceneId is not Guid sceneId)
            {
                return null;
            }

            // When the scene is missing, an empty group named after the reference keeps the deck's
            // track layout intact.
            var scene = Scenes.FirstOrDefault(candidate => candidate.Id == sceneId);
            if (scene == null)
            {
                return new DawProjectGroup(sceneReference.Name, [], []);
            }

            // Blocks are ordered by name so repeated exports produce the same track order.
            var blocks = scene.Children
                .OrderBy(block => block.Name)
                .Select(BuildDawProjectGroup)
                .ToList();

            return new DawProjectGroup(scene.Name, [], blocks);
        }

        /// <summary>
        /// Recursive: each block becomes a group with its own matching plugins plus one subgroup
        /// per child block. Plugins must resolve to this block and also pass the hidden and format
        /// filters currently applied, so the export mirrors what the browser shows.
        /// </summary>
        private DawProjectGroup BuildDawProjectGroup(SceneNodeViewModel block)
        {
            // The hash set gives constant-time membership checks below and collapses duplicate
            // resolved ids.
            var productIds = ResolveSceneBlockProductIds(block.Id).ToHashSet();
            // Plugins are sorted by DisplayName with Name breaking ties, which fixes their track
            // order.
            var products = Plugins
                .Where(product => productIds.Contains(product.Id))
                .Where(IsVisibleByHiddenFilter)
                .Where(IsFormatVisible)
                .OrderBy(product => product.DisplayName)
                .ThenBy(product => product.Name)
                .ToList();

            var children = block.Children
                .OrderBy(child => child.Name)
                .Select(BuildDawProjectGroup)
                .ToList();

            return new DawProjectGroup(block.Name, products, children);
        }

        /// <summary>
        /// Counts only product tracks, recursively; group and master tracks are excluded. Example:
        /// a group with 2 plugins whose child group has 3 plugins gives 5.
        /// </summary>
        private static int CountDawProjectProductTracks(IReadOnlyList<DawProjectGroup> groups)
        {
            return groups.Sum(group => group.Products.Count + CountDawProjectProductTracks(group.Children));
        }

        /// <summary>
        /// Creates the target folder first. ZipFile.Open in Create mode opens the file as a new
        /// file, so the call throws if a file already exists at that path.
        /// </summary>
        private static void WriteDawProjectFile(string filePath, string projectName, IReadOnlyList<DawProjectGroup> groups)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Disposing the archive at the end of the method writes the zip's central directory,
            // so both entries must be written before then.
            using var archive = ZipFile.Open(filePath, ZipArchiveMode.Create);

            // DisableFormatting writes compact XML with no indentation or added whitespace.
            WriteZipTextEntry(archive, "metadata.xml", CreateDawProjectMetadata(projectName).ToString(SaveOptions.DisableFormatting));
            WriteZipTextEntry(archive, "project.xml", CreateDawProjectXml(projectName, groups).ToString(SaveOptions.DisableFormatting));
        }

        private static XDocument CreateDawProjectMetadata(string projectName)
        {
            return new XDocument(
                new XElement("MetaData",
                    new XElement("Title", projectName),
                    new XElement("Comment", "Generated by Scene Deck as a track scaffold. Plugin devices are not instantiated.")));
        }

        /// <summary>
        /// Builds the project document. Tempo, time signature, master track and master channel ids
        /// are reserved before any group is walked, so they hold the lowest ids. The master track
        /// element is still added after all group tracks. The arrangement is built last so that the
        /// lane list is complete when it is turned into lanes.
        /// </summary>
        private static XDocument CreateDawProjectXml(string projectName, IReadOnlyList<DawProjectGroup> groups)
        {
            var ids = new DawProjectIdGenerator();
            var lanes = new List<DawProjectTrackLane>();
            var colorIndex = 0;

            var tempoId = ids.Next();
            var timeSignatureId = ids.Next();

            var structure = new XElement("Structure");
            var masterTrackId = ids.Next();
            var masterChannelId = ids.Next();
            // Each top-level group routes its channel into the master channel.
            foreach (var group in groups)
            {
                // colorIndex is passed by ref so the palette keeps advancing across groups in
                // depth-first order instead of restarting for each one.
                structure.Add(CreateDawProjectGroupTrack(group, masterChannelId, ids, lanes, ref colorIndex));
            }

            structure.Add(new XElement("Track",
                new XAttribute("contentType", "audio notes"),
                new XAttribute("loaded", "true"),
                new XAttribute("id", masterTrackId),
                new XAttribute("name", "Master"),
                new XAttribute("comment", ""),
                new XElement("Channel",
                    new XAttribute("audioChannels", "2"),
                    new XAttribute("role", "master"),
                    new XAttribute("solo", "false"),
                    new XAttribute("id", masterChannelId),
                    CreateDawProjectBoolParameter("Mute", false, ids),
                    CreateDawProjectPanParameter(ids),
                    CreateDawProjectVolumeParameter(ids))));
            // The master lane is appended after every group and product lane, so it comes last in
            // the arrangement.
            lanes.Add(new DawProjectTrackLane(masterTrackId));

            // The transport is fixed at 110 bpm in 4/4, and the Scenes element is left empty.
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement("Project",
                    new XAttribute("version", "1.0"),
                    new XElement("Application", new XAttribute("name", "Scene Deck")),
                    new XElement("Transport",
                        new XElement("Tempo",
                            new XAttribute("id", tempoId),
                            new XAttribute("name", "Tempo"),
                            new XAttribute("unit", "bpm"),
                            new XAttribute("value", "110.000000"),
                            new XAttribute("min", "20.000000"),
                            new XAttribute("max", "666.000000")),
                        new XElement("TimeSignature",
                            new XAttribute("id", timeSignatureId),
                            new XAttribute("name", "Time Signature"),
                            new XAttribute("numerator", "4"),
                            new XAttribute("denominator", "4"))),
                    structure,
                    CreateDawProjectArrangement(ids, lanes),
                    new XElement("Scenes")));
        }

        /// <summary>
        /// Emits a folder track ("tracks" content) for a group and nests its descendants inside it.
        /// The group's channel routes to destinationChannelId, which is the parent group's channel
        /// or the master channel, and every child track routes to this group's channel. Its color
        /// and lane are taken before the recursion, so lanes and colors follow pre-order. Example:
        /// group A with child group B and plugin P gives A color 0, B color 1, B's plugins next,
        /// then P.
        /// </summary>
        private static XElement CreateDawProjectGroupTrack(
            DawProjectGroup group,
            string destinationChannelId,
            DawProjectIdGenerator ids,
            List<DawProjectTrackLane> lanes,
            ref int colorIndex)
        {
            var trackId = ids.Next();
            var channelId = ids.Next();
            var track = new XElement("Track",
                new XAttribute("contentType", "tracks"),
                new XAttribute("loaded", "true"),
                new XAttribute("id", trackId),
                new XAttribute("name", group.Name),
                new XAttribute("color", GetNextDawProjectColor(ref colorIndex)),
                new XAttribute("comment", ""),
                new XElement("Channel",
                    new XAttribute("audioChannels", "2"),
                    new XAttribute("destination", destinationChannelId),
                    new XAttribute("role", "master"),
                    new XAttribute("solo", "false"),
                    new XAttribute("id", channelId),
                    CreateDawProjectBoolParameter("Mute", false, ids),
                    CreateDawProjectPanParameter(ids),
                    CreateDawProjectVolumeParameter(ids)));
            lanes.Add(new DawProjectTrackLane(trackId));

            // Child groups are emitted before this group's own plugins, matching the lane order
            // recorded during the walk.
            foreach (var child in group.Children)
            {
                track.Add(CreateDawProjectGroupTrack(child, channelId, ids, lanes, ref colorIndex));
            }

            foreach (var product in group.Products)
            {
                track.Add(CreateDawProjectProductTrack(product, channelId, ids, lanes, ref colorIndex));
            }

            return track;
        }

        /// <summary>
        /// Emits a leaf track for one plugin. Ids are consumed in the order track, channel, then
        /// mute, pan and volume. Its lane is recorded before the element is built, and its channel
        /// uses the "regular" role and routes to the enclosing group's channel.
        /// </summary>
        private static XElement CreateDawProjectProductTrack(
            PluginProduct product,
            string destinationChannelId,
            DawProjectIdGenerator ids,
            List<DawProjectTrackLane> lanes,
            ref int colorIndex)
        {
            var trackId = ids.Next();
            var channelId = ids.Next();
            lanes.Add(new DawProjectTrackLane(trackId));

            return new XElement("Track",
                new XAttribute("contentType", "audio notes"),
                new XAttribute("loaded", "true"),
                new XAttribute("id", trackId),
                new XAttribute("name", BuildDawProjectTrackName(product)),
                new XAttribute("color", GetNextDawProjectColor(ref colorIndex)),
                new XAttribute("comment", BuildDawProjectTrackComment(product)),
                new XElement("Channel",
                    new XAttribute("audioChannels", "2"),
                    new XAttribute("destination", destinationChannelId),
                    new XAttribute("role", "regular"),
                    new XAttribute("solo", "false"),
                    new XAttribute("id", channelId),
                    CreateDawProjectBoolParameter("Mute", false, ids),
                    CreateDawProjectPanParameter(ids),
                    CreateDawProjectVolumeParameter(ids)));
        }

        /// <summary>
        /// Cycles through the palette with a modulo and advances the shared index. Example: with an
        /// 8-entry palette, index 9 picks entry 1 and leaves the index at 10.
        /// </summary>
        private static string GetNextDawProjectColor(ref int colorIndex)
        {
            var color = DawProjectTrackColors[colorIndex % DawProjectTrackColors.Length];
            colorIndex++;
            return color;
        }

        /// <summary>
        /// One inner Lanes element is created per collected track, in the order the lanes list was
        /// filled. Each inner element and its empty Clips element get fresh ids, so this must run
        /// after the structure walk to avoid id clashes and missing tracks.
        /// </summary>
        private static XElement CreateDawProjectArrangement(DawProjectIdGenerator ids, IReadOnlyList<DawProjectTrackLane> lanes)
        {
            var arrangementId = ids.Next();
            var rootLanesId = ids.Next();
            var rootLanes = new XElement("Lanes",
                new XAttribute("timeUnit", "beats"),
                new XAttribute("id", rootLanesId));

            foreach (var lane in lanes)
            {
                rootLanes.Add(new XElement("Lanes",
                    new XAttribute("track", lane.TrackId),
                    new XAttribute("id", ids.Next()),
                    new XElement("Clips",
                        new XAttribute("id", ids.Next()))));
            }

            return new XElement("Arrangement",
                new XAttribute("id", arrangementId),
                rootLanes);
        }

        /// <summary>
        /// The element name and its name attribute are both taken from name, and the value is
        /// written as lowercase "true" or "false".
        /// </summary>
        private static XElement CreateDawProjectBoolParameter(string name, bool value, DawProjectIdGenerator ids)
        {
            return new XElement(name,
                new XAttribute("value", value ? "true" : "false"),
                new XAttribute("id", ids.Next()),
                new XAttribute("name", name));
        }

        /// <summary>
        /// Pan is normalized to the range 0 to 1, with 0.5 as centre.
        /// </summary>
        private static XElement CreateDawProjectPanParameter(DawProjectIdGenerator ids)
        {
            return new XElement("Pan",
                new XAttribute("min", "0.000000"),
                new XAttribute("max", "1.000000"),
                new XAttribute("unit", "normalized"),
                new XAttribute("value", "0.500000"),
                new XAttribute("id", ids.Next()),
                new XAttribute("name", "Pan"));
        }

        /// <summary>
        /// Volume is a linear gain from 0 to 2, with 1.0 as unity, so tracks start unattenuated.
        /// </summary>
        private static XElement CreateDawProjectVolumeParameter(DawProjectIdGenerator ids)
        {
            return new XElement("Volume",
                new XAttribute("max", "2.000000"),
                new XAttribute("min", "0.000000"),
                new XAttribute("unit", "linear"),
                new XAttribute("value", "1.000000"),
                new XAttribute("id", ids.Next()),
                new XAttribute("name", "Volume"));
        }

        /// <summary>
        /// The "Unknown vendor" placeholder is treated as no vendor. Example: DisplayName "Reverb"
        /// with vendor "Studio" gives "Reverb (Studio)", while a blank or placeholder vendor gives
        /// just "Reverb".
        /// </summary>
        private static string BuildDawProjectTrackName(PluginProduct product)
        {
            var vendor = product.VendorSummary == "Unknown vendor" ? null : product.VendorSummary;
            return string.IsNullOrWhiteSpace(vendor)
                ? product.DisplayName
                : $"{product.DisplayName} ({vendor})";
        }

        /// <summary>
        /// Starts with a fixed label and appends only non-blank fields, joined with " | ". Example:
        /// only a category of "EQ" gives "Scene Deck plugin reference | EQ".
        /// </summary>
        private static string BuildDawProjectTrackComment(PluginProduct product)
        {
            var comment = new List<string>
            {
                "Scene Deck plugin reference"
            };

            if (!string.IsNullOrWhiteSpace(product.CategorySummary))
            {
                comment.Add(product.CategorySummary);
            }

            if (!string.IsNullOrWhiteSpace(product.Description))
            {
                comment.Add(product.Description);
            }

            if (!string.IsNullOrWhiteSpace(product.UseCase))
            {
                comment.Add("Why use this: " + product.UseCase);
            }

            if (!string.IsNullOrWhiteSpace(product.ProductUrl))
            {
                comment.Add(product.ProductUrl);
            }

            return string.Join(" | ", comment);
        }

        /// <summary>
        /// The writer is declared after the stream, so it is disposed first, which flushes the text
        /// into the entry before the entry stream closes.
        /// </summary>
        private static void WriteZipTextEntry(ZipArchive archive, string entryName, string content)
        {
            using var stream = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }

        /// <summary>
        /// Serialize(object) uses the payload's runtime type, so anonymous or derived objects are
        /// written with all their public properties. Any existing file is overwritten.
        /// </summary>
        private static void WriteJsonFile(string filePath, object payload)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            File.WriteAllText(filePath, JsonSerializer.Serialize(payload, options));
        }

        private static void WriteTextFile(string filePath, string content)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // With Encoding.UTF8, File.WriteAllText writes a byte order mark at the start of the
            // file.
            File.WriteAllText(filePath, content, Encoding.UTF8);
        }

        /// <summary>
        /// Writes a single-font PDF 1.4 file. Object 1 is the catalog, 2 the page tree and 3 the
        /// Helvetica font. Page i (from 0) is object 4 + 2i and its content stream is 5 + 2i.
        /// Example: two pages use objects 1 to 7, with pages 4 and 6 and contents 5 and 7, giving
        /// an xref size of 8.
        /// </summary>
        private static void WriteSimplePdf(string filePath, IReadOnlyList<string> sourceLines)
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Wrapping happens before pagination so each page holds a fixed number of printed
            // lines at most 96 characters wide.
            var wrappedLines = sourceLines
                .SelectMany(line => WrapPdfLine(line, 96))
                .ToList();

            // 54 lines fit above the footer. Later pages end at 744 − 53×13 = 55, and page 1 ends
            // at 744 − 22 − 52×13 = 46, both above the footer baseline at 36.
            const int linesPerPage = 54;
            var pages = wrappedLines
                .Chunk(linesPerPage)
                .Select(chunk => chunk.ToList())
                .ToList();

            // With no input lines, one placeholder page is added so the page tree is never empty.
            if (pages.Count == 0)
            {
                pages.Add(["Scene Deck Report"]);
            }

            var objectCount = 3 + (pages.Count * 2);
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>"
            };

            // The Kids list uses the same 4 + 2i numbering as the loop below, so the two must
            // change together.
            objects.Add($"<< /Type /Pages /Kids [{string.Join(" ", Enumerable.Range(0, pages.Count).Select(index => $"{4 + (index * 2)} 0 R"))}] /Count {pages.Count} >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

            for (var index = 0; index < pages.Count; index++)
            {
                var pageObjectNumber = 4 + (index * 2);
                var contentObjectNumber = pageObjectNumber + 1;
                var content = BuildPdfPageContent(pages[index], index + 1, pages.Count);

                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObjectNumber} 0 R >>");
                // The declared Length is the ASCII byte count of the content; this matches because
                // every line was normalized to single-byte characters.
                objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream");
            }

            var pdf = new StringBuilder();
            // The leading 0 stands for the free object 0 and is skipped when the table is written.
            var offsets = new List<int> { 0 };
            pdf.AppendLine("%PDF-1.4");

            for (var index = 0; index < objects.Count; index++)
            {
                // Each offset is measured before the object header is written, so it points at "n
                // 0 obj". AppendLine uses the platform newline, and measuring actual bytes keeps
                // the offsets correct on either line ending.
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.AppendLine($"{index + 1} 0 obj");
                pdf.AppendLine(objects[index]);
                pdf.AppendLine("endobj");
            }

            // Captured before "xref" is appended, because startxref must point at that keyword.
            var xrefOffset = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.AppendLine("xref");
            pdf.AppendLine($"0 {objectCount + 1}");
            // Each xref line must be exactly 20 bytes, so it ends in a space and a single "\n"
            // whatever the platform's newline is.
            pdf.Append("0000000000 65535 f \n");
            foreach (var offset in offsets.Skip(1))
            {
                // Offsets are zero-padded to 10 digits, which keeps every entry at the fixed
                // 20-byte width.
                pdf.Append($"{offset:0000000000} 00000 n \n");
            }

            pdf.AppendLine("trailer");
            pdf.AppendLine($"<< /Size {objectCount + 1} /Root 1 0 R >>");
            pdf.AppendLine("startxref");
            pdf.AppendLine(xrefOffset.ToString());
            pdf.AppendLine("%%EOF");

            File.WriteAllBytes(filePath, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        /// <summary>
        /// Lays out text on a 612×792 point page. The left margin is 54 and the first baseline sits
        /// at 744. The first line of page 1 is a 16-point title with a 22-point advance, and all
        /// other lines are 10-point with a 13-point advance. Every page ends with a 9-point footer
        /// at y = 36.
        /// </summary>
        private static string BuildPdfPageContent(IReadOnlyList<string> lines, int pageNumber, int pageCount)
        {
            var content = new StringBuilder();
            var y = 744;

            for (var index = 0; index < lines.Count; index++)
            {
                var fontSize = pageNumber == 1 && index == 0 ? 16 : 10;
                content.AppendLine($"BT /F1 {fontSize} Tf 54 {y} Td ({EscapePdfText(lines[index])}) Tj ET");
                y -= pageNumber == 1 && index == 0 ? 22 : 13;
            }

            content.AppendLine($"BT /F1 9 Tf 54 36 Td (Scene Deck - page {pageNumber} of {pageCount}) Tj ET");
            return content.ToString();
        }

        /// <summary>
        /// Lines are normalized before measuring, so the 96-character limit counts unescaped
        /// characters. Added backslash escapes can make the printed line slightly longer.
        /// </summary>
        private static IEnumerable<string> WrapPdfLine(string line, int maxLength)
        {
            var normalized = NormalizePdfText(line);
            if (normalized.Length <= maxLength)
            {
                yield return normalized;
                yield break;
            }

            var remaining = normalized;
            while (remaining.Length > maxLength)
            {
                // LastIndexOf searches backward from index maxLength, so a space exactly at
                // position 96 is still used as the break.
                var breakIndex = remaining.LastIndexOf(' ', maxLength);
                // With no usable space, the text is hard-cut at maxLength. A space at index 0
                // would otherwise yield an empty line. Example: a 100-character word with no
                // spaces becomes lines of 96 and 4 characters.
                if (breakIndex <= 0)
                {
                    breakIndex = maxLength;
                }

                yield return remaining[..breakIndex].TrimEnd();
                remaining = remaining[breakIndex..].TrimStart();
            }

            yield return remaining;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added in front of parentheses are not
        /// doubled again. Unbalanced parentheses would otherwise end the string early.
        /// </summary>
        private static string EscapePdfText(string value)
        {
            return NormalizePdfText(value)
                .Replace("\\", "\\\\")
                .Replace("(", "\\(")
                .Replace(")", "\\)");
        }

        private static string NormalizePdfText(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                // Anything outside printable ASCII, including tabs and non-ASCII letters, becomes
                // '?'. The standard Helvetica font has no reliable encoding for other characters,
                // and the byte-offset math needs single-byte text.
                builder.Append(character is >= ' ' and <= '~' ? character : '?');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Searches each root category in turn and returns the first match found by the recursive
        /// overload, or null when no tree contains the id.
        /// </summary>
        private CategoryNodeViewModel? FindCategoryById(Guid categoryId)
        {
            foreach (var category in Categories)
            {
                var found = FindCategoryById(category, categoryId);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }
}
