// Stand-in for Valheim's Terminal: the chat/console window base: the line buffer, the output
// text and the input field.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public const int MaxBufferLength = 300;

    public List<string> m_chatBuffer = new List<string>();
    public GuiInputField m_input;
    public Text m_output;

    // Builds the window's children: "Input" (GuiInputField) and "Output" (Text).
    protected void InitTerminal()
    {
        if (m_input == null)
        {
            var input = new GameObject("Input");
            input.transform.SetParent(transform, false);
            m_input = input.AddComponent<GuiInputField>();
        }
        if (m_output == null)
        {
            var output = new GameObject("Output");
            output.transform.SetParent(transform, false);
            m_output = output.AddComponent<Text>();
        }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > MaxBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
        UpdateChat();
    }

    public void UpdateChat()
    {
        var sb = new StringBuilder();
        foreach (string line in m_chatBuffer)
        {
            sb.Append(line);
            sb.Append('\n');
        }
        if (m_output != null)
        {
            m_output.text = sb.ToString();
        }
    }
}
