/*
 * Stand-in for the host game's dialogs: the experiment result dialog (its page keeps the four
 * buttons so they can be pressed), the lab search message and the part picker used to move items
 * between parts.
 */
using System.Collections.Generic;
using UnityEngine;

public class ExperimentResultDialogPage
{
    public Part host;
    public ScienceData pageData;
    public float xmitDataScalar;
    public ScienceLabSearch labSearch;
    public Callback<ScienceData> OnDiscardData, OnKeepData, OnTransmitData, OnSendToLab;

    public ExperimentResultDialogPage(Part host, ScienceData experimentData, float xmitDataScalar, float labDataBoost,
        bool showTransmitWarning, string transmitWarningMessage, bool showResetOption, ScienceLabSearch labSearch,
        Callback<ScienceData> onDiscardData, Callback<ScienceData> onKeepData, Callback<ScienceData> onTransmitData,
        Callback<ScienceData> onSendToLab)
    {
        this.host = host; pageData = experimentData; this.xmitDataScalar = xmitDataScalar; this.labSearch = labSearch;
        OnDiscardData = onDiscardData; OnKeepData = onKeepData; OnTransmitData = onTransmitData; OnSendToLab = onSendToLab;
    }
}

namespace KSP.UI.Screens.Flight.Dialogs
{
    public static class ExperimentsResultDialog
    {
        /// <summary>The page on show, or null while the dialog is closed.</summary>
        public static ExperimentResultDialogPage Page;

        /// <summary>
        /// Keeps only the latest page, replacing any earlier one, whereas the game's dialog
        /// collects several result pages.
        /// </summary>
        public static void DisplayResult(ExperimentResultDialogPage page) => Page = page;

        /// <summary>Presses one of the buttons: discard, keep, transmit or lab. The dialog closes first.</summary>
        public static bool Press(string button)
        {
            ExperimentResultDialogPage page = Page;
            if (page == null) return false;
            Callback<ScienceData> action = button == "discard" ? page.OnDiscardData : button == "keep" ? page.OnKeepData
                : button == "transmit" ? page.OnTransmitData : button == "lab" ? page.OnSendToLab : null;
            if (action == null) return false;
            Page = null;
            action(page.pageData);
            return true;
        }
    }
}

public class ScienceLabSearch
{
    private readonly Vessel vessel;
    private readonly ScienceData data;

    public ScienceLabSearch(Vessel vessel, ScienceData data) { this.vessel = vessel; this.data = data; }

    public void PostErrorToScreen()
    {
        string text = vessel.FindPartModuleImplementing<ModuleScienceLab>() == null
            ? "No science lab on this vessel." : "No science lab can process " + data.title + " now.";
        ScreenMessages.PostScreenMessage(text, 4f, ScreenMessageStyle.UPPER_CENTER);
    }
}

public class PartItemTransfer : MonoBehaviour
{
    public enum DismissAction { None, Cancelled, ItemMoved, Interrupted }

    public static PartItemTransfer Instance;

    protected Part srcPart;
    protected string itemType;
    protected string itemName;
    protected string semiValidMessage;
    protected List<Part> validParts = new List<Part>();
    protected List<Part> semiValidParts = new List<Part>();
    protected ScreenMessage scMsgWarning = new ScreenMessage(string.Empty, 5f, ScreenMessageStyle.UPPER_CENTER);
    private Callback<DismissAction, Part> onDismiss;

    public IList<Part> ValidParts => validParts;
    public IList<Part> SemiValidParts => semiValidParts;

    /// <summary>Opens the picker: sorts the vessel's parts into valid and semi-valid ones.</summary>
    public void Setup(Part srcPart, string itemType, string itemName, string semiValidMessage, Callback<DismissAction, Part> onDismiss)
    {
        Instance = this;
        this.srcPart = srcPart; this.itemType = itemType; this.itemName = itemName;
        this.semiValidMessage = semiValidMessage; this.onDismiss = onDismiss;
        foreach (Part p in srcPart.vessel.parts)
        {
            if (IsValidPart(p)) validParts.Add(p);
            else if (IsSemiValidPart(p)) semiValidParts.Add(p);
        }
        AfterPartsFound();
    }

    /// <summary>A click on a part: valid ones are selected, semi-valid ones explained, others ignored.</summary>
    public void Select(Part p)
    {
        if (validParts.Contains(p)) OnPartSelect(p);
        else if (semiValidParts.Contains(p)) OnSemiValidPartSelect(p);
    }

    public void Cancel() => Dismiss(DismissAction.Cancelled, null);

    protected void Dismiss(DismissAction action, Part p)
    {
        Instance = null;
        onDismiss?.Invoke(action, p);
    }

    protected virtual bool IsValidPart(Part p) => false;
    protected virtual bool IsSemiValidPart(Part p) => false;
    protected virtual void OnPartSelect(Part p) => Dismiss(DismissAction.ItemMoved, p);
    protected virtual void OnSemiValidPartSelect(Part p) { }
    protected virtual void AfterPartsFound() { }
}
