// The namespace that Network/ServerVisibility.cs imports; the Discord code itself is
// Network/DiscordInvite.cs.
namespace Entanglement.Discord
{
}
