namespace IxlaZo.Shared.Models;

public enum MessageType
{
    Text,
    Image,
    ImageWithText,
    File,
    Link
}
