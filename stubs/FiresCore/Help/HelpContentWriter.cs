// Stand-in for FiresCore.Help.HelpContentWriter (FiresUnifiedCore): what a mod's page builder
// writes into; the stand-in keeps the page as plain text lines.
using System.Collections.Generic;

namespace FiresCore.Help
{
    public sealed class HelpContentWriter
    {
        private readonly List<string> _lines = new List<string>();
        private bool _afterHeading;

        public IReadOnlyList<string> Lines => _lines;

        public void Header(string text)
        {
            Title(text, '=');
        }

        /// <summary>Header of a page only admins see.</summary>
        public void AdminHeader(string text)
        {
            Title("[ADMIN] " + text, '=');
        }

        public void SubHeader(string text)
        {
            Gap();
            _lines.Add(text ?? string.Empty);
            _lines.Add(new string('-', (text ?? string.Empty).Length));
            _afterHeading = true;
        }

        public void Paragraph(string text)
        {
            Gap();
            _lines.Add(text ?? string.Empty);
        }

        public void Bullet(string text)
        {
            _afterHeading = false;
            _lines.Add("  • " + (text ?? string.Empty));
        }

        /// <summary>Separator between parts of an admin page.</summary>
        public void AdminDivider()
        {
            Gap();
            _lines.Add("~~~~~~~~~~~~~~~~~~~~ admin ~~~~~~~~~~~~~~~~~~~~");
        }

        public override string ToString()
        {
            return string.Join("\n", _lines);
        }

        private void Title(string text, char underline)
        {
            Gap();
            _lines.Add(text ?? string.Empty);
            _lines.Add(new string(underline, (text ?? string.Empty).Length));
            _afterHeading = true;
        }

        /// <summary>A blank line between blocks, but not right under a heading.</summary>
        private void Gap()
        {
            if (!_afterHeading && _lines.Count > 0 && _lines[_lines.Count - 1].Length > 0) _lines.Add(string.Empty);
            _afterHeading = false;
        }
    }
}
