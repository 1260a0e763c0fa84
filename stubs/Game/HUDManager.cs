// Stand-in for the game's classes (Assembly-CSharp): HUDManager. Nothing is drawn; the last tip is kept in
// fields so a run can read it.
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public AudioSource UIAudio;
    public Dictionary<RectTransform, ScanNodeProperties> scanNodes = new Dictionary<RectTransform, ScanNodeProperties>();
    public TextMeshProUGUI clockNumber;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public float holdFillAmount;

    // What the last DisplayTip showed (the game puts it in a tip panel).
    public string lastTipHeader;
    public string lastTipBody;
    public bool lastTipIsWarning;
    public int tipsShown;

    public void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// useSave and prefsKey are ignored here, so every call is recorded and counted. In the game, a
    /// tip with useSave set is shown only once for its prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTipHeader = headerText;
        lastTipBody = bodyText;
        lastTipIsWarning = isWarning;
        tipsShown++;
    }

    public void UpdateScanNodes(PlayerControllerB playerScript)
    {
    }

    public void AssignNodeToUIElement(ScanNodeProperties node)
    {
    }

    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
        if (toolTipNumber < 0)
        {
            return;
        }

        if (clearAllOther)
        {
            ClearControlTips();
        }

        if (controlTipLines != null && toolTipNumber < controlTipLines.Length && controlTipLines[toolTipNumber] != null)
        {
            controlTipLines[toolTipNumber].text = changeTo;
        }
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        if (allLines == null)
        {
            return;
        }

        for (int i = 0; i < allLines.Length; i++)
        {
            ChangeControlTip(i, allLines[i]);
        }
    }

    public void ClearControlTips()
    {
        if (controlTipLines == null)
        {
            return;
        }

        foreach (TextMeshProUGUI line in controlTipLines)
        {
            if (line != null)
            {
                line.text = "";
            }
        }
    }
}
