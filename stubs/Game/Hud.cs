// Stand-in for the game's HUD and menus: HUDManager (flash, hold bar, control tips), QuickMenuManager, Terminal, TerminalNode.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The local HUD; Instance is set in Awake, which also makes the hold bar, the tip panel texts and four control tip lines when none are set.</summary>
public partial class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public float flashFilter;
    public float holdFillAmount;
    public Image holdInteractionFillAmount;
    public TextMeshProUGUI[] controlTipLines;
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;

    private void Awake()
    {
        Instance = this;
        if (holdInteractionFillAmount == null)
        {
            GameObject bar = new GameObject("HoldInteractionFill");
            bar.transform.SetParent(transform, false);
            holdInteractionFillAmount = bar.AddComponent<Image>();
        }
        if (tipsPanelHeader == null) tipsPanelHeader = Text("TipHeader");
        if (tipsPanelBody == null) tipsPanelBody = Text("TipBody");
        if (controlTipLines == null || controlTipLines.Length == 0)
        {
            controlTipLines = new TextMeshProUGUI[4];
            for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i] = Text("ControlTip" + i);
        }
    }

    private TextMeshProUGUI Text(string name)
    {
        GameObject line = new GameObject(name);
        line.transform.SetParent(transform, false);
        return line.AddComponent<TextMeshProUGUI>();
    }

    /// <summary>Shows a tip (header and body) in the tips panel.</summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }

    /// <summary>Fills the hold bar by one frame; true (and the bar restarts) once it was held timeToHold seconds.</summary>
    public bool HoldInteractionFill(float timeToHold, float speedMultiplier = 1f)
    {
        if (timeToHold <= 0f) return true;
        holdFillAmount += Time.deltaTime * speedMultiplier;
        if (holdInteractionFillAmount != null) holdInteractionFillAmount.fillAmount = Mathf.Clamp01(holdFillAmount / timeToHold);
        if (holdFillAmount < timeToHold) return false;
        holdFillAmount = 0f;
        if (holdInteractionFillAmount != null) holdInteractionFillAmount.fillAmount = 0f;
        return true;
    }

    /// <summary>Shows the lines in the control tip slots, one per slot; the rest are cleared.</summary>
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        if (controlTipLines == null) return;
        for (int i = 0; i < controlTipLines.Length; i++)
            if (controlTipLines[i] != null)
                controlTipLines[i].text = allLines != null && i < allLines.Length ? allLines[i] : "";
    }

    /// <summary>Shows the local player's health; there is no health meter in the stand-in to redraw.</summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true)
    {
    }
}

public partial class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

/// <summary>The ship's terminal.</summary>
public partial class Terminal : NetworkBehaviour
{
    public bool terminalInUse;

    /// <summary>The local player leaves the terminal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (local != null) local.inTerminalMenu = false;
        if (syncTerminalInUse) terminalInUse = false;
    }
}

/// <summary>A page of terminal text.</summary>
public partial class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}
