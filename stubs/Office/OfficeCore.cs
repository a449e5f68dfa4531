// Stand-in for Microsoft.Office.Core (Office command bars and ribbon callbacks) and stdole (not available here):
// plain classes the host fills and shows; only the members the add-in and the host use.
using System;
using System.Collections.Generic;

namespace stdole
{
    public interface IPictureDisp { }
}

namespace Microsoft.Office.Core
{
    public enum MsoControlType { msoControlButton = 1 }
    public enum MsoBarProtection { msoBarNoProtection = 0 }

    public interface IRibbonControl { string Id { get; } string Tag { get; } object Context { get; } }
    public interface IRibbonUI { void Invalidate(); void InvalidateControl(string ControlID); }

    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public object Context { get; set; }
    }

    public class CommandBarControl
    {
        public int Id { get; set; }
        public string Caption { get; set; }
        public string Tag { get; set; }
        public bool BeginGroup { get; set; }
        public object Picture { get; set; }
        public event Action Executed;
        public void Execute() { Executed?.Invoke(); }
    }

    public class CommandBarControls : IEnumerable<CommandBarControl>
    {
        readonly List<CommandBarControl> list = new List<CommandBarControl>();
        public int Count => list.Count;
        public CommandBarControl this[int Index] => list[Index - 1];

        public CommandBarControl Add(MsoControlType Type = MsoControlType.msoControlButton, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            var c = new CommandBarControl { Id = Id is int id ? id : 1 };
            if (Before is int b && b >= 1 && b <= list.Count) list.Insert(b - 1, c); else list.Add(c);
            return c;
        }

        public IEnumerator<CommandBarControl> GetEnumerator() => list.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public class CommandBar
    {
        public CommandBar(string name) { Name = name; }
        public string Name { get; }
        public CommandBarControls Controls { get; } = new CommandBarControls();
        public MsoBarProtection Protection { get; set; }

        /// <summary>
        /// Only Tag is matched here: Type, Id, Visible and Recursive are ignored, although Office's
        /// FindControl also filters by them. A null Tag matches the first control that has no tag.
        /// </summary>
        public CommandBarControl FindControl(MsoControlType Type = MsoControlType.msoControlButton, object Id = null, string Tag = null, object Visible = null, object Recursive = null)
        {
            foreach (var c in Controls) if (c.Tag == Tag) return c;
            return null;
        }
    }
}
