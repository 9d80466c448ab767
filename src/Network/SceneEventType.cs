/*
 * Names sixty-four kinds of scene event as byte-backed constants numbered 0 through 63, so each
 * value fits in one byte.
 */
using UnityEngine;
using MelonLoader;

namespace Entanglement.Network
{
    /// <summary>
    /// Every member has an explicit number, so reordering lines keeps the values, but renumbering
    /// or reusing a number changes which name a given byte maps to.
    /// </summary>
    public enum SceneEventType : byte
    {
        /// <summary>
        /// ButtonPress is 0, which is also the default value of an uninitialized SceneEventType
        /// field.
        /// </summary>
        ButtonPress = 0,
        ButtonDepress = 1,
        KeyLock = 2,
        KeyUnlock = 3,
        MonoMatInsert = 4,
        PullDevicePull = 5,
        NpcDeath = 6,
        NpcDespawn = 7,
        MonoMatChange = 8,
        GarageDoorUp = 9,
        GarageDoorDown = 10,
        GarageDoorStop = 11,
        GarageDoorUse = 12,
        GarageDoorToggle = 13,
        PowerOnOff = 14,
        PowerToggle = 15,
        LeverOnOff = 16,
        SimpleDoorOpen = 17,
        SimpleDoorClose = 18,
        SimpleDoorLock = 19,
        SimpleDoorUnlock = 20,
        DoorShatter = 21,
        DoorBreakLock = 22,
        DoorKeyLock = 23,
        QuarantineOpen = 24,
        QuarantineClose = 25,
        HingeOpen = 26,
        HingeClose = 27,
        HingeRelease = 28,
        GrabbyElevator = 29,
        TrainDepart = 30,
        TrainDoorsOpen = 31,
        TrainDoorsClose = 32,
        FuseIn = 33,
        FuseOut = 34,
        SocketCharge = 35,
        ClaimedSuccess = 36,
        GateOpen = 37,
        TriggerSwitch = 38,
        MuseumArchive = 39,
        NavMeshDoor = 40,
        JimmySwallow = 41,
        TowerBossNext = 42,
        TowerBossSteam = 43,
        TowerBossTeleport = 44,
        TowerBossStage = 45,
        TowerDance = 46,
        TurretState = 47,
        TurretFire = 48,
        TurretKill = 49,
        MonoMatBullets = 50,
        ObjectBreak = 51,
        PlayerTriggerEnter = 52,
        PlayerTriggerExit = 53,
        LaserTriggerEnter = 54,
        LaserTriggerExit = 55,
        NpcBind = 56,
        NpcFizzle = 57,
        NpcConfig = 58,
        ClawPounce = 59,
        ClawScoop = 60,
        ClawBind = 61,
        ClawMental = 62,
        /// <summary>
        /// ClawExtend = 63 is the highest value; a new member needs the next free number, 64, and
        /// the byte type allows up to 255.
        /// </summary>
        ClawExtend = 63,
    }
}
