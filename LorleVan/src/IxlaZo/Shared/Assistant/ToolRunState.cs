namespace IxlaZo.Shared.Assistant;

public enum ToolRunState { Running, Ok, Failed }
