// The namespace that Network/PlayerEventMessageHandler.cs and the hand pose handlers import, until
// the object sync brings its extension classes into the build.
namespace Entanglement.Extensions
{
}
