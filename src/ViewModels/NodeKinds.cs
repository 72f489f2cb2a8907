/*
 * Two enums name the kinds of node in the scene tree and the deck tree.
 */
namespace PluginBrowser.ViewModels;

public enum SceneNodeKind
{
    Scene,
    Block
}

public enum DeckNodeKind
{
    Deck,
    SceneReference
}
