// Stand-in for the game's classes (Assembly-CSharp): Terminal, TerminalNode, TerminalKeyword, CompatibleNoun,
// TerminalNodesList, BuyableVehicle. The terminal turns a typed sentence into a node through its keywords (or its
// parser-error page) and charges a node's cost (or shows its not-enough-credits page); nothing is drawn.
using System;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Video;

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public string currentText = "";
    // Number of characters typed after the text the terminal itself put on the screen.
    public int textAdded;
    public bool modifyingText;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public bool terminalInUse;
    public bool useCreditsCooldown;
    public Texture displayingPersistentImage;
    // Private in the game; patched code reaches it as ___totalCostOfItems.
    public int totalCostOfItems;
    public Item[] buyableItemsList = new Item[0];
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public int[] itemSalesPercentages = new int[0];
    public AudioSource terminalAudio;
    public RawImage terminalImage;
    public TextMeshProUGUI topRightText;
    public VideoPlayer videoPlayer;

    public void Awake()
    {
    }

    public void Start()
    {
        // The game greets with its start page once the terminal is set up.
        if (terminalNodes != null && terminalNodes.specialNodes != null && terminalNodes.specialNodes.Count > 1
            && terminalNodes.specialNodes[1] != null && screenText != null)
        {
            LoadNewNode(terminalNodes.specialNodes[1]);
        }
    }

    public void Update()
    {
    }

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
    }

    /// <summary>
    /// The syncTerminalInUse argument is ignored and only the flag is cleared here. The game's
    /// method also hands control back to the player and, when syncTerminalInUse is true, tells the
    /// other players that the terminal is free.
    /// </summary>
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
    }

    public void PressESC(InputAction.CallbackContext context)
    {
        if (terminalInUse)
        {
            QuitTerminal();
        }
    }

    // Called by the input field when its text changes (the host calls it after typing).
    public void TextChanged(string newText)
    {
        newText = newText ?? "";
        if (modifyingText)
        {
            // The terminal's own write is not typing.
            modifyingText = false;
            if (newText == currentText)
            {
                return;
            }
        }

        // Neither of the game's typing rules is kept here. The game puts the screen text back when
        // typing would delete the terminal's own text, and it refuses input past
        // currentNode.maxCharactersToType. This stub only clamps the typed count at zero and keeps
        // the new text.
        textAdded = Math.Max(0, textAdded + newText.Length - (currentText ?? "").Length);
        currentText = newText;
    }

    public void OnSubmit()
    {
        if (!terminalInUse || screenText == null)
        {
            return;
        }

        if (textAdded == 0)
        {
            return;
        }

        // Nothing matched: the terminal answers with its parser-error page.
        TerminalNode node = ParsePlayerSentence() ?? SpecialNode(ParserErrorNode);
        if (node == null)
        {
            currentText = screenText.text;
            textAdded = 0;
            return;
        }

        if (IsPurchaseNode(node))
        {
            LoadNewNodeIfAffordable(node);
        }
        else
        {
            LoadNewNode(node);
        }

        // A node that loads nothing still uses up its words.
        if (textAdded != 0)
        {
            currentText = screenText.text;
            textAdded = 0;
        }
    }

    private static bool IsPurchaseNode(TerminalNode node)
    {
        return node.buyRerouteToMoon != -1 || node.buyItemIndex != -1 || node.shipUnlockableID != -1
            || node.buyVehicleIndex != -1 || node.itemCost != 0;
    }

    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText != null ? screenText.text ?? "" : "";
        int added = Math.Min(Math.Max(textAdded, 0), text.Length);
        string typed = text.Substring(text.Length - added).Trim().ToLowerInvariant();
        string[] words = typed.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return null;
        }

        // A node that offers options (e.g. confirm/deny) answers the first word itself.
        if (currentNode != null && currentNode.terminalOptions != null && currentNode.terminalOptions.Length > 0
            && (currentNode.overrideOptions || currentNode.isConfirmationNode))
        {
            foreach (CompatibleNoun option in currentNode.terminalOptions)
            {
                if (option != null && option.noun != null && WordMatches(words[0], option.noun.word))
                {
                    return option.result;
                }
            }

            if (currentNode.overrideOptions)
            {
                return null;
            }
        }

        TerminalKeyword[] keywords = terminalNodes != null ? terminalNodes.allKeywords : null;
        if (keywords == null)
        {
            return null;
        }

        TerminalKeyword first = FindKeyword(keywords, words[0]);
        if (first == null)
        {
            return null;
        }

        if (first.isVerb)
        {
            if (words.Length > 1 && first.compatibleNouns != null)
            {
                foreach (CompatibleNoun compatible in first.compatibleNouns)
                {
                    if (compatible != null && compatible.noun != null && WordMatches(words[1], compatible.noun.word))
                    {
                        return compatible.result;
                    }
                }
            }

            return first.specialKeywordResult;
        }

        if (first.specialKeywordResult != null)
        {
            return first.specialKeywordResult;
        }

        // A noun typed alone goes through its default verb.
        if (first.defaultVerb != null && first.defaultVerb.compatibleNouns != null)
        {
            foreach (CompatibleNoun compatible in first.defaultVerb.compatibleNouns)
            {
                if (compatible != null && compatible.noun == first)
                {
                    return compatible.result;
                }
            }
        }

        return null;
    }

    private static TerminalKeyword FindKeyword(TerminalKeyword[] keywords, string typed)
    {
        foreach (TerminalKeyword keyword in keywords)
        {
            if (keyword != null && string.Equals(keyword.word, typed, StringComparison.OrdinalIgnoreCase))
            {
                return keyword;
            }
        }

        foreach (TerminalKeyword keyword in keywords)
        {
            if (keyword != null && WordMatches(typed, keyword.word))
            {
                return keyword;
            }
        }

        return null;
    }

    // A typed word matches a keyword when equal, or when it is a prefix of at least three characters.
    private static bool WordMatches(string typed, string word)
    {
        if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(word))
        {
            return false;
        }

        if (string.Equals(typed, word, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return typed.Length >= 3 && word.StartsWith(typed, StringComparison.OrdinalIgnoreCase);
    }

    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node == null)
        {
            return;
        }

        // The charge here is the node's itemCost as it stands, and any purchase adds exactly one
        // item to the dropship. The game instead prices a store item from its creditsWorth, its
        // sale percentage and the amount typed, and adds that many items.
        int cost = Math.Max(0, node.itemCost);
        totalCostOfItems = cost;
        // Credits are checked where they are spent, on the purchase node; the question before it only shows the cost.
        if (!node.isConfirmationNode && groupCredits < cost)
        {
            useCreditsCooldown = false;
            LoadNewNode(SpecialNode(NotEnoughCreditsNode));
            return;
        }

        if (!node.isConfirmationNode)
        {
            if (node.buyRerouteToMoon >= 0)
            {
                if (StartOfRound.Instance != null)
                {
                    StartOfRound.Instance.ChangeLevelServerRpc(node.buyRerouteToMoon, groupCredits - cost);
                }
                else
                {
                    groupCredits -= cost;
                }
            }
            else if (cost > 0)
            {
                groupCredits -= cost;
                if (node.buyItemIndex >= 0)
                {
                    numberOfItemsInDropship++;
                }

                if (node.shipUnlockableID >= 0)
                {
                    UnlockByNode(node.shipUnlockableID);
                }
            }
        }

        LoadNewNode(node);
    }

    // The terminal's own answers, by their place in its special nodes.
    private const int NotEnoughCreditsNode = 2;
    private const int ParserErrorNode = 3;

    private TerminalNode SpecialNode(int index)
    {
        return terminalNodes != null && terminalNodes.specialNodes != null && index < terminalNodes.specialNodes.Count
            ? terminalNodes.specialNodes[index]
            : null;
    }

    private static void UnlockByNode(int unlockableID)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null
            || unlockableID >= round.unlockablesList.unlockables.Count)
        {
            return;
        }

        UnlockableItem unlockable = round.unlockablesList.unlockables[unlockableID];
        if (unlockable == null)
        {
            return;
        }

        unlockable.hasBeenUnlockedByPlayer = true;
        if (unlockable.spawnPrefab && unlockable.prefabObject != null)
        {
            round.SpawnUnlockable(unlockableID);
        }
    }

    /// <summary>
    /// Only the screen text, currentNode and the typed count change here. The game's LoadNewNode
    /// also plays the node's video, image and sounds.
    /// </summary>
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null)
        {
            return;
        }

        currentNode = node;
        string shown = TextPostProcess(node.displayText ?? "", node);
        if (screenText != null)
        {
            screenText.text = node.clearPreviousText ? shown : (screenText.text ?? "") + shown;
            currentText = screenText.text;
        }

        textAdded = 0;
    }

    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        if (modifiedDisplayText == null)
        {
            return "";
        }

        // Only these three placeholders are filled in this stub, while the game's method fills
        // more of them.
        return modifiedDisplayText
            .Replace("[totalCost]", totalCostOfItems.ToString())
            .Replace("[playerCredits]", groupCredits.ToString())
            .Replace("[buyableItemsList]", BuyableItemsText());
    }

    // The store page's list: one line per item at its sale price.
    private string BuyableItemsText()
    {
        var text = new System.Text.StringBuilder();
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            int percent = i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
            text.Append("\n* ").Append(buyableItemsList[i].itemName).Append("  //  Price: $")
                .Append((int)(buyableItemsList[i].creditsWorth * (percent / 100f)));
        }

        return text.ToString();
    }

    /// <summary>
    /// This is a plain local assignment here. In the game it is a Netcode client RPC that the
    /// server sends so that every client takes the new credits and item count.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true;
    public int maxCharactersToType = 25;
    public int buyItemIndex = -1;
    public int buyVehicleIndex = -1;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public int shipUnlockableID = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public bool overrideOptions;
    public bool acceptAnything;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
    public VideoClip displayVideo;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
    public bool accessTerminalObjects;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun()
    {
    }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName = "";
}
