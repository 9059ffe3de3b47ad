namespace IxlaZo.Shared.Models;

public enum ClashResultCountComparison {
    All,
    AtMost,
    AtLeast,
    Exactly
}

public enum ClashTestPickerPurpose { Generic, Publish }
