/*
 * Finds scene, deck and category nodes by Guid with a depth-first, pre-order walk of their trees.
 * The instance lookups loop over the root collections Scenes and Decks and pass each root to a
 * static recursive overload, which checks the node itself before its Children in order. Every
 * lookup stops at the first match, so if two nodes share an Id, the one met earlier wins: earlier
 * root first, then parent before child. Null means no node in any searched tree has that Id.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PluginBrowser.Models;

namespace PluginBrowser.ViewModels
{
    public partial class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Searches each scene root in Scenes order; an empty Scenes gives null without any
        /// recursion.
        /// </summary>
        private SceneNodeViewModel? FindSceneNodeById(Guid sceneNodeId)
        {
            foreach (var scene in Scenes)
            {
                var match = FindSceneNodeById(scene, sceneNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private DeckNodeViewModel? FindDeckNodeById(Guid deckNodeId)
        {
            foreach (var deck in Decks)
            {
                var match = FindDeckNodeById(deck, deckNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Each tree level adds one call to the stack, so a very deep tree needs a matching stack
        /// depth.
        /// </summary>
        private static DeckNodeViewModel? FindDeckNodeById(DeckNodeViewModel node, Guid deckNodeId)
        {
            if (node.Id == deckNodeId)
            {
                return node;
            }

            foreach (var child in node.Children)
            {
                var match = FindDeckNodeById(child, deckNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        private static SceneNodeViewModel? FindSceneNodeById(SceneNodeViewModel node, Guid sceneNodeId)
        {
            if (node.Id == sceneNodeId)
            {
                return node;
            }

            foreach (var child in node.Children)
            {
                // A null from a child only means that subtree missed, so the loop moves on to the
                // next sibling instead of returning.
                var match = FindSceneNodeById(child, sceneNodeId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// There is no root loop here, so the caller chooses which tree to search, and the starting
        /// category itself can be the match.
        /// </summary>
        private static CategoryNodeViewModel? FindCategoryById(CategoryNodeViewModel category, Guid categoryId)
        {
            if (category.Id == categoryId)
            {
                return category;
            }

            foreach (var child in category.Children)
            {
                var match = FindCategoryById(child, categoryId);
                if (match is not null)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
