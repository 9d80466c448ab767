// The namespace that Network/PlayerEventMessageHandler.cs imports; nothing in the mod defines it.
namespace Entanglement.Presets
{
}
