namespace IxlaZo.Shared.Models;

public enum ProjectRole { Member, Owner }

public enum UpdateClashOption
{
    ByTitle,
    ByDescription,
    ByComment
}

public enum UpdatePreviouslyByOption
{
    None,
    ByMe
}
