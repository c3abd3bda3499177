// Stand-in for Valheim's GuiInputField: the chat input box (a UI InputField; `text` is what the
// player has typed).
public class GuiInputField : UnityEngine.UI.InputField
{
}
