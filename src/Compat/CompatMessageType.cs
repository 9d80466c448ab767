/*
 * Message index bytes for the compat custom map and player model messages.
 */
namespace Entanglement.Compat
{
    public class CompatMessageType
    {
        public static byte CustomMap = 80;
        public static byte PlayerModel = 81;
    }
}
