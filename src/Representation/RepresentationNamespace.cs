// The namespace that Network/DisconnectMessageData.cs imports, until the player representation
// brings its classes into the build.
namespace Entanglement.Representation
{
}
