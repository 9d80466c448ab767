// Stand-in for the game's level objects in the global namespace: power, levers, doors, lifts, trains,
// fuses, sockets, gates, switches, the story levels' controllers, the zombie mode's menu, the time
// scale's clock, the ammo vending machine and the flashlight. Their methods are the ones the mod patches or calls; where one changes something a level
// reads back, it keeps it.
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class ElevatorPowerable : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPowerOnOff(bool isOn) { }
}

public class Powerable_Motor : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPowerOnOff(bool isOn) { }
}

public class Powerable_Joint : MonoBehaviour
{
    public bool isOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPowerOnOff(bool isOn) { this.isOn = isOn; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleVoltage() { isOn = !isOn; }
}

public class Control_PowerLever : MonoBehaviour
{
    public bool isOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CIRCUIT() { isOn = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NONCIRCUIT() { isOn = false; }
}

public class OnOffSwitch : MonoBehaviour
{
    public void OnOffEvent(bool isOn) { }
}

public class DoorControl : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SHATTERDOOR() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BREAKLOCK() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KEYLOCKUNLOCK(bool isLocking) { }
}

public class QuarantineDoor : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenDoor() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseDoor() { }
}

public class TriggeredHinge : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Release() { }
}

public class NavMesh_Door : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleArea(bool open) { }
}

public class GrabbyElevator : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleMove() { }
}

public class Train1 : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrainDepart() { }
}

public class TrainDoors : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenDoors() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseDoors() { }
}

public class Control_SurgeBox : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PutFuseIn() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovedFuse() { }
}

public class PowerSocket : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void M_Charge() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void M_StopCharge() { }
}

public class Gate : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other) { }

    public IEnumerator openGate() { yield break; }
}

public class TriggerSwitch : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CIRCUIT() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NONCIRCUIT() { }
}

/// <summary>
/// The level's controller: its reload and next-level calls.
/// </summary>
public class GameControl : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RELOADLEVEL() { StressLevelZero.Utilities.BoneworksSceneManager.LoadScene(UnityEngine.SceneManagement.SceneManager.GetActiveScene().buildIndex); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NEXTLEVEL() { StressLevelZero.Utilities.BoneworksSceneManager.LoadNext(); }
}

public class GameControl_Museum : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ARCHIVEDOOR(bool isUnlocked) { }
}

public class jimmySwallow : MonoBehaviour
{
    public IEnumerator goSwallow() { yield break; }
}

public class GameControl_TowerBoss : MonoBehaviour
{
    public int stage;

    public void NextStage() { stage++; }
    public void ElevatorSteamTurnOff() { }
    public void teleport() { }
}

public class GameControl_Tower : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleDance(bool on) { }
}

/// <summary>
/// A lift's trigger, which carries what rides in it along with the car.
/// </summary>
public class elevator_trigger : MonoBehaviour
{
    public Transform newParent;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider other) { }
}

public class elevator_controller : MonoBehaviour
{
    public bool CarUp;
}

/// <summary>
/// The zombie mode's menu: the mode, loadout and difficulty picked, and the start of the mode.
/// </summary>
public class Zombie_GameControl : MonoBehaviour
{
    public enum Difficulty { EASY, MED, HARD, HARDER, HARDEST }

    public static Zombie_GameControl instance;

    public Difficulty difficulty;
    public Text gamePageDiffText;
    public Text diffText;
    public Text diffDescriptionText;
    public string easyDesc = "";
    public string medDesc = "";
    public string hardDesc = "";
    public string harderDesc = "";
    public string hardestDesc = "";

    /// <summary>
    /// The stand-in's own: what was picked, and whether the mode has started.
    /// </summary>
    public int gameMode;
    public int loadout;
    public bool started;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGameMode(int mode) { gameMode = mode; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleLoadout(int loadIndex) { loadout = loadIndex; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleDifficulty() { difficulty = (Difficulty)(((int)difficulty + 1) % 5); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSelectedMode() { started = true; }
}

/// <summary>
/// The time scale's clock: the slow-motion step the player picks (0 is normal speed) and the sounds of
/// a change. The engine's time scale is left as it is.
/// </summary>
public class Control_GlobalTime : MonoBehaviour
{
    public int cur_timeScaleStep;
    public float def_FixedDeltaTime = Time.fixedDeltaTime;
    public AudioClip decelTime;
    public AudioClip accelTime;
    public AudioMixerGroup mixerGroup;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void STEP_TIMESCALE(int step) { cur_timeScaleStep = step; }
}

/// <summary>
/// The ammo vending machine: a magazine put in adds its rounds to the balance.
/// </summary>
public class Control_MonoMat : MonoBehaviour
{
    public int _smallBullets;
    public int _mediumBullets;
    public bool _opened;
    public bool _unlocked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertMagazine(StressLevelZero.Props.Weapons.Magazine magazine)
    {
        AddBullets(magazine.rounds, true);
        magazine.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddBullets(int count, bool small)
    {
        if (small) _smallBullets += count; else _mediumBullets += count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveChange() { }
}

public class PropFlashlight : MonoBehaviour
{
    public bool lightOn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchLight() { lightOn = !lightOn; }
}
