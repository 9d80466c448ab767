/*
 * A struct of four package strings, copied on assignment, with each field null until set.
 */
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Player;
using Steamworks;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;
namespace Entanglement.Sync
{
    public struct ThunderstorePackage
    {
        public string author;
        public string name;
        public string version;
        public string displayName;
    }
}
