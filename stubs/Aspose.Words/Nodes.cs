// Replaces Aspose.Words' node tree (Node, CompositeNode, Document parts, Section, Body, Paragraph, Run,
// BookmarkStart/End, Comment, Tables.Table/Row/Cell, Drawing.Shape, DocumentVisitor), written from the
// engine's callers, not from the maker's code. A small in-memory tree that the readers fill and the layout
// (Layout.cs) draws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Aspose.Words
{
    public enum NodeType { Any, Document, Section, Body, Paragraph, Run, Table, Row, Cell, Shape, Comment, BookmarkStart, BookmarkEnd }
    public enum VisitorAction { Continue, SkipThisNode, Stop }

    public abstract class Node
    {
        protected Node(DocumentBase doc) { Document = doc; }
        public abstract NodeType NodeType { get; }
        public DocumentBase Document { get; internal set; }
        public CompositeNode ParentNode { get; internal set; }

        public Node NextSibling
        {
            get { if (ParentNode == null) return null; int i = ParentNode.Children.IndexOf(this); return i + 1 < ParentNode.Children.Count ? ParentNode.Children[i + 1] : null; }
        }

        /// <summary>The next node in document order (depth first) inside rootNode, or null.</summary>
        public Node NextPreOrder(Node rootNode)
        {
            if (this is CompositeNode c && c.Children.Count > 0) return c.Children[0];
            for (Node n = this; n != null && n != rootNode; n = n.ParentNode)
            {
                var s = n.NextSibling;
                if (s != null) return s;
            }
            return null;
        }

        public virtual string GetText() => "";
        public void Remove() { ParentNode?.Children.Remove(this); ParentNode = null; }
        public abstract Node Clone(bool isCloneChildren);
        public abstract VisitorAction Accept(DocumentVisitor visitor);
        internal void SetDocument(DocumentBase doc) { Document = doc; if (this is CompositeNode c) foreach (var ch in c.Children) ch.SetDocument(doc); }
    }

    public abstract class CompositeNode : Node, IEnumerable<Node>
    {
        internal readonly List<Node> Children = new List<Node>();
        protected CompositeNode(DocumentBase doc) : base(doc) { }

        public Node FirstChild => Children.FirstOrDefault();
        public Node LastChild => Children.LastOrDefault();
        public bool HasChildNodes => Children.Count > 0;

        public Node AppendChild(Node node)
        {
            // A node from another document is taken over here, its Document reset with
            // SetDocument, where Aspose.Words throws for a node created by a different document.
            node.ParentNode?.Children.Remove(node);
            node.ParentNode = this; node.SetDocument(Document);
            Children.Add(node);
            return node;
        }

        public Node InsertAfter(Node node, Node refNode)
        {
            node.ParentNode?.Children.Remove(node);
            // A refNode that is not a child gives index -1, so the node goes first, where
            // Aspose.Words throws for such a reference node.
            int i = refNode == null ? -1 : Children.IndexOf(refNode);
            node.ParentNode = this; node.SetDocument(Document);
            Children.Insert(i + 1, node);
            return node;
        }

        /// <summary>The nodes of the given type among the children (or all descendants when isDeep).</summary>
        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            var list = new List<Node>();
            void Walk(CompositeNode c)
            {
                foreach (var n in c.Children)
                {
                    if (nodeType == NodeType.Any || n.NodeType == nodeType) list.Add(n);
                    if (isDeep && n is CompositeNode cc) Walk(cc);
                }
            }
            Walk(this);
            return new NodeCollection(list);
        }

        public override string GetText() => string.Concat(Children.Select(c => c.GetText()));
        public IEnumerator<Node> GetEnumerator() => Children.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected T CloneInto<T>(T copy, bool deep) where T : CompositeNode
        {
            if (deep) foreach (var c in Children) copy.AppendChild(c.Clone(true));
            return copy;
        }

        protected VisitorAction AcceptChildren(DocumentVisitor v)
        {
            foreach (var c in Children.ToList()) if (c.Accept(v) == VisitorAction.Stop) return VisitorAction.Stop;
            return VisitorAction.Continue;
        }
    }

    public class NodeCollection : IEnumerable<Node>
    {
        readonly List<Node> _nodes;
        internal NodeCollection(List<Node> nodes) { _nodes = nodes; }
        public int Count => _nodes.Count;
        public Node this[int index] => _nodes[index];
        /// <summary>Removes all these nodes from the document.</summary>
        public void Clear() { foreach (var n in _nodes) n.Remove(); _nodes.Clear(); }
        public IEnumerator<Node> GetEnumerator() => _nodes.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section : CompositeNode
    {
        public Section(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Section;
        public PageSetup PageSetup { get; internal set; } = new PageSetup();
        /// <summary>
        /// With no Body child, one is appended and returned, where Aspose.Words returns null.
        /// </summary>
        public Body Body => Children.OfType<Body>().FirstOrDefault() ?? (Body)AppendChild(new Body(Document));
        public override Node Clone(bool deep) { var s = CloneInto(new Section(Document), deep); s.PageSetup = PageSetup.Clone(); return s; }
        /// <summary>
        /// No visitor method is called for the section itself; its children are visited directly,
        /// where Aspose.Words calls VisitSectionStart and VisitSectionEnd around them.
        /// </summary>
        public override VisitorAction Accept(DocumentVisitor v) => AcceptChildren(v);
    }

    public class Body : CompositeNode
    {
        public Body(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Body;
        public override Node Clone(bool deep) => CloneInto(new Body(Document), deep);
        public override VisitorAction Accept(DocumentVisitor v) => AcceptChildren(v);
    }

    public class Paragraph : CompositeNode
    {
        public Paragraph(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Paragraph;
        public ParagraphFormat ParagraphFormat { get; internal set; } = new ParagraphFormat();
        internal bool PageBreakBefore;
        public override string GetText() => base.GetText() + "\r";
        public override Node Clone(bool deep) { var p = CloneInto(new Paragraph(Document), deep); p.ParagraphFormat = ParagraphFormat.Clone(); p.PageBreakBefore = PageBreakBefore; return p; }
        public override VisitorAction Accept(DocumentVisitor v)
        {
            var a = v.VisitParagraphStart(this);
            if (a == VisitorAction.Stop) return a;
            if (a != VisitorAction.SkipThisNode && AcceptChildren(v) == VisitorAction.Stop) return VisitorAction.Stop;
            return v.VisitParagraphEnd(this);
        }
    }

    public class Run : Node
    {
        public Run(DocumentBase doc) : base(doc) { }
        public Run(DocumentBase doc, string text) : base(doc) { Text = text; }
        public override NodeType NodeType => NodeType.Run;
        public string Text { get; set; } = "";
        public Font Font { get; internal set; } = new Font();
        internal bool PageBreak;   // a page break character
        internal string MergeField; // the name of a MERGEFIELD shown by this run
        public override string GetText() => PageBreak ? "\f" : Text;
        public override Node Clone(bool deep) => new Run(Document, Text) { Font = Font.Clone(), PageBreak = PageBreak, MergeField = MergeField };
        public override VisitorAction Accept(DocumentVisitor v) => v.VisitRun(this);
    }

    public class Comment : CompositeNode
    {
        public Comment(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Comment;
        public override Node Clone(bool deep) => CloneInto(new Comment(Document), deep);
        /// <summary>
        /// The visitor is never called for a comment or its children here, unlike Aspose.Words,
        /// which calls VisitCommentStart and VisitCommentEnd around its children.
        /// </summary>
        public override VisitorAction Accept(DocumentVisitor v) => VisitorAction.Continue;
    }

    public class BookmarkStart : Node
    {
        public BookmarkStart(DocumentBase doc, string name) : base(doc) { Name = name; }
        public string Name { get; set; }
        public override NodeType NodeType => NodeType.BookmarkStart;
        public override Node Clone(bool deep) => new BookmarkStart(Document, Name);
        /// <summary>
        /// Returns Continue without calling the visitor, where Aspose.Words calls
        /// VisitBookmarkStart.
        /// </summary>
        public override VisitorAction Accept(DocumentVisitor v) => VisitorAction.Continue;
    }

    public class BookmarkEnd : Node
    {
        public BookmarkEnd(DocumentBase doc, string name) : base(doc) { Name = name; }
        public string Name { get; set; }
        public override NodeType NodeType => NodeType.BookmarkEnd;
        public override Node Clone(bool deep) => new BookmarkEnd(Document, Name);
        public override VisitorAction Accept(DocumentVisitor v) => VisitorAction.Continue;
    }

    public class Bookmark
    {
        internal Bookmark(BookmarkStart start, BookmarkEnd end) { BookmarkStart = start; BookmarkEnd = end; }
        public string Name => BookmarkStart.Name;
        public BookmarkStart BookmarkStart { get; }
        public BookmarkEnd BookmarkEnd { get; }
    }

    public class BookmarkCollection : IEnumerable<Bookmark>
    {
        readonly CompositeNode _root;
        internal BookmarkCollection(CompositeNode root) { _root = root; }
        List<Bookmark> All()
        {
            var ends = _root.GetChildNodes(NodeType.BookmarkEnd, true).Cast<BookmarkEnd>().ToList();
            return _root.GetChildNodes(NodeType.BookmarkStart, true).Cast<BookmarkStart>()
                .Select(s => new Bookmark(s, ends.FirstOrDefault(e => e.Name == s.Name))).ToList();
        }
        public int Count => All().Count;
        public Bookmark this[string name] => All().FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
        public Bookmark this[int index] => All()[index];
        /// <summary>Removes the bookmark (its start and end nodes), keeping its content.</summary>
        public void Remove(Bookmark bookmark) { bookmark?.BookmarkStart.Remove(); bookmark?.BookmarkEnd?.Remove(); }
        public void Remove(string name) => Remove(this[name]);
        public IEnumerator<Bookmark> GetEnumerator() => All().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Range
    {
        readonly CompositeNode _node;
        internal Range(CompositeNode node) { _node = node; }
        public BookmarkCollection Bookmarks => new BookmarkCollection(_node);
        public string Text => _node.GetText();
    }

    /// <summary>Walks the document; the engine's FontChanger derives from it.</summary>
    public abstract class DocumentVisitor
    {
        public virtual VisitorAction VisitDocumentStart(Document doc) => VisitorAction.Continue;
        public virtual VisitorAction VisitDocumentEnd(Document doc) => VisitorAction.Continue;
        public virtual VisitorAction VisitParagraphStart(Paragraph paragraph) => VisitorAction.Continue;
        public virtual VisitorAction VisitParagraphEnd(Paragraph paragraph) => VisitorAction.Continue;
        public virtual VisitorAction VisitRun(Run run) => VisitorAction.Continue;
    }
}

namespace Aspose.Words.Tables
{
    public enum AutoFitBehavior { AutoFitToContents, AutoFitToWindow, FixedColumnWidths }
    public enum TextWrapping { None, Around }

    public class PreferredWidth
    {
        public static readonly PreferredWidth Auto = new PreferredWidth();
    }

    public class CellFormat
    {
        public bool WrapText { get; set; } = true;
        public double Width { get; set; }
        public PreferredWidth PreferredWidth { get; set; } = PreferredWidth.Auto;
        internal CellFormat Clone() => (CellFormat)MemberwiseClone();
    }

    public class Table : CompositeNode
    {
        public Table(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Table;
        public IEnumerable<Row> Rows => Children.OfType<Row>().ToList();
        public TextWrapping TextWrapping { get; set; }
        public bool AllowAutoFit { get; set; } = true;
        internal bool Borders = true;
        /// <summary>Columns share the text width (the layout does so for every table).</summary>
        public void AutoFit(AutoFitBehavior behavior) { }
        public override Node Clone(bool deep) { var t = CloneInto(new Table(Document), deep); t.Borders = Borders; return t; }
        /// <summary>
        /// Tables, rows and cells go straight to their children here, with none of the start and
        /// end visits Aspose.Words makes for them.
        /// </summary>
        public override VisitorAction Accept(DocumentVisitor v) => AcceptChildren(v);
    }

    public class Row : CompositeNode
    {
        public Row(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Row;
        public IEnumerable<Cell> Cells => Children.OfType<Cell>().ToList();
        public RowFormat RowFormat { get; internal set; } = new RowFormat();
        public override Node Clone(bool deep) { var r = CloneInto(new Row(Document), deep); r.RowFormat = RowFormat.Clone(); return r; }
        public override VisitorAction Accept(DocumentVisitor v) => AcceptChildren(v);
    }

    public class Cell : CompositeNode
    {
        public Cell(DocumentBase doc) : base(doc) { }
        public override NodeType NodeType => NodeType.Cell;
        public CellFormat CellFormat { get; internal set; } = new CellFormat();
        public override string GetText() => base.GetText() + "\a";
        public override Node Clone(bool deep) { var c = CloneInto(new Cell(Document), deep); c.CellFormat = CellFormat.Clone(); return c; }
        public override VisitorAction Accept(DocumentVisitor v) => AcceptChildren(v);
    }
}

namespace Aspose.Words.Drawing
{
    public enum ShapeType { Rectangle = 1, Line = 20, Image = 75, TextBox = 202 }

    public class Shape : Node
    {
        public Shape(DocumentBase doc, ShapeType shapeType) : base(doc) { ShapeType = shapeType; }
        public override NodeType NodeType => NodeType.Shape;
        public ShapeType ShapeType { get; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Color FillColor { get; set; } = Color.White;
        public bool Filled { get; set; }
        public Color StrokeColor { get; set; } = Color.Black;
        internal byte[] ImageBytes;
        public override Node Clone(bool deep) => new Shape(Document, ShapeType) { Width = Width, Height = Height, FillColor = FillColor, Filled = Filled, StrokeColor = StrokeColor, ImageBytes = ImageBytes };
        /// <summary>
        /// Returns Continue without calling the visitor, where Aspose.Words calls VisitShapeStart
        /// and VisitShapeEnd.
        /// </summary>
        public override VisitorAction Accept(DocumentVisitor v) => VisitorAction.Continue;
    }
}
