// Stand-in for the DevExpress WinForms library (not the vendor's code): the document manager and
// the WindowsUI view, which shows one document at a time under a caption bar with action buttons.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars.Docking2010.Views;

namespace DevExpress.XtraBars.Docking2010
{
    /// <summary>Connects a view to the form (or other container) it is drawn in.</summary>
    public class DocumentManager : Component, ISupportInitialize
    {
        private ContainerControl containerControl;
        private BaseView view;

        public DocumentManager(IContainer container)
        {
            container?.Add(this);
        }

        public ContainerControl ContainerControl
        {
            get => containerControl;
            set
            {
                view?.AttachTo(null);
                containerControl = value;
                view?.AttachTo(containerControl);
            }
        }

        public BaseView View
        {
            get => view;
            set
            {
                view?.AttachTo(null);
                view = value;
                view?.AttachTo(containerControl);
            }
        }

        public BaseViewCollection ViewCollection { get; } = new BaseViewCollection();

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    public class BaseViewCollection
    {
        private readonly List<BaseView> views = new List<BaseView>();

        internal BaseViewCollection() { }

        public void AddRange(BaseView[] views) => this.views.AddRange(views);
    }
}

namespace DevExpress.XtraBars.Docking2010.Views
{
    /// <summary>Base of the document manager's views.</summary>
    public abstract class BaseView : Component, ISupportInitialize
    {
        /// <summary>Builds the view's controls inside the container, or removes them when it is null.</summary>
        internal abstract void AttachTo(ContainerControl container);

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    /// <summary>A document: one control shown by a view.</summary>
    public abstract class BaseDocument
    {
        private protected BaseDocument(Control control)
        {
            Control = control;
        }

        /// <summary>The control the document shows (the one passed to AddDocument).</summary>
        internal Control Control { get; }
    }

    /// <summary>Operations on a view's documents.</summary>
    public interface IBaseViewController
    {
        /// <summary>Shows the document; false when it does not belong to the view.</summary>
        bool Activate(BaseDocument document);
    }
}

namespace DevExpress.XtraBars.Docking2010.Views.WindowsUI
{
    /// <summary>Something that holds documents (a page group, a flyout).</summary>
    public interface IContentContainer
    {
    }

    /// <summary>Implemented by a document's control to take part in navigation.</summary>
    public interface ISupportNavigation
    {
        /// <summary>Called after the view has shown this control and raised NavigatedTo.</summary>
        void OnNavigatedTo(INavigationArgs args);

        /// <summary>Called on the control being left, before the next one is shown.</summary>
        void OnNavigatedFrom(INavigationArgs args);
    }

    public interface INavigationArgs
    {
        /// <summary>Data passed along one navigation (the NavigatedTo handler may set it).</summary>
        object Parameter { get; set; }
    }

    public class Document : BaseDocument
    {
        internal Document(Control control) : base(control) { }
    }

    public class DocumentCollection : IEnumerable<BaseDocument>
    {
        private readonly List<BaseDocument> documents = new List<BaseDocument>();

        internal DocumentCollection() { }

        public void Add(Document d)
        {
            if (d != null && !documents.Contains(d)) documents.Add(d);
        }

        public IEnumerator<BaseDocument> GetEnumerator() => documents.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        internal bool Contains(BaseDocument d) => documents.Contains(d);

        internal BaseDocument First => documents.Count > 0 ? documents[0] : null;
    }

    /// <summary>A button offered for a document: shown with Caption and Image, enabled while canExecute holds.</summary>
    public class DocumentAction
    {
        private readonly Predicate<Document> canExecute;
        private readonly Action<Document> execute;

        public DocumentAction(Predicate<Document> canExecute, Action<Document> execute)
        {
            this.canExecute = canExecute;
            this.execute = execute;
        }

        public string Caption { get; set; }

        public Image Image { get; set; }

        internal bool CanExecute(Document document) => canExecute == null || canExecute(document);

        internal void Execute(Document document) => execute?.Invoke(document);
    }

    public class DocumentActionCollection
    {
        private readonly List<DocumentAction> actions = new List<DocumentAction>();

        internal DocumentActionCollection() { }

        public void Add(DocumentAction action) => actions.Add(action);

        internal IReadOnlyList<DocumentAction> All => actions;
    }

    public class ContentContainerCollection
    {
        private readonly List<IContentContainer> items = new List<IContentContainer>();

        internal ContentContainerCollection() { }

        public void AddRange(IContentContainer[] items) => this.items.AddRange(items);

        internal IReadOnlyList<IContentContainer> All => items;
    }

    public class PageGroupProperties
    {
        internal PageGroupProperties() { }

        /// <summary>Page headers are not drawn by the stand-in; the setting is only kept.</summary>
        public DefaultBoolean ShowPageHeaders { get; set; }
    }

    /// <summary>A container of documents of which one is shown at a time.</summary>
    public class PageGroup : Component, IContentContainer, ISupportInitialize
    {
        public PageGroup(IContainer container)
        {
            container?.Add(this);
        }

        public DocumentCollection Items { get; } = new DocumentCollection();

        public PageGroupProperties Properties { get; } = new PageGroupProperties();

        public int ButtonInterval { get; set; }

        public string Name { get; set; }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    /// <summary>A pop-up container for one document; the stand-in never shows it.</summary>
    public class Flyout : Component, IContentContainer, ISupportInitialize
    {
        public Flyout(IContainer container)
        {
            container?.Add(this);
        }

        public Document Document { get; set; }

        public string Name { get; set; }

        void ISupportInitialize.BeginInit() { }

        void ISupportInitialize.EndInit() { }
    }

    public delegate void NavigationBarsCancelEventHandler(object sender, NavigationBarsCancelEventArgs e);

    public class NavigationBarsCancelEventArgs : CancelEventArgs
    {
        internal NavigationBarsCancelEventArgs() { }
    }

    public delegate void NavigationEventHandler(object sender, NavigationEventArgs e);

    public class NavigationEventArgs : EventArgs, INavigationArgs
    {
        internal NavigationEventArgs() { }

        public object Parameter { get; set; }
    }

    public delegate void QueryDocumentActionsEventHandler(object sender, QueryDocumentActionsEventArgs e);

    public class QueryDocumentActionsEventArgs : EventArgs
    {
        internal QueryDocumentActionsEventArgs() { }

        public DocumentActionCollection DocumentActions { get; } = new DocumentActionCollection();
    }

    /// <summary>
    /// Fills its container with a caption bar (the view's Caption, with the document actions on
    /// the right) above the active document's control. Documents are shown one at a time through
    /// <see cref="Controller"/>.Activate; when the container form loads, the first document of
    /// the first page group (or the first document) is shown.
    /// </summary>
    public class WindowsUIView : BaseView
    {
        private const int HeaderHeight = 64;

        private ContainerControl container;
        private Panel host;
        private Panel header;
        private Label captionLabel;
        private readonly List<Button> actionButtons = new List<Button>();
        private Panel content;
        private Document activeDocument;
        private string caption = string.Empty;
        private Point dragStart;

        public WindowsUIView(IContainer container)
        {
            container?.Add(this);
            Controller = new ViewController(this);
            AppearanceCaption.Changed += (s, e) => ApplyCaptionAppearance();
        }

        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();

        public ContentContainerCollection ContentContainers { get; } = new ContentContainerCollection();

        public DocumentCollection Documents { get; } = new DocumentCollection();

        /// <summary>Tiles are not drawn by the stand-in; the setting is only kept.</summary>
        public DefaultBoolean AddTileWhenCreatingDocument { get; set; }

        /// <summary>When True, dragging the caption bar moves the form.</summary>
        public DefaultBoolean AllowCaptionDragMove { get; set; }

        public DefaultBoolean UseSplashScreen { get; set; }

        public DefaultBoolean UseTransitionAnimation { get; set; }

        public IBaseViewController Controller { get; }

        public string Caption
        {
            get => caption;
            set
            {
                caption = value ?? string.Empty;
                if (captionLabel != null) captionLabel.Text = caption;
            }
        }

        /// <summary>The navigation bars are not drawn by the stand-in, so there is nothing to raise this for.</summary>
        public event NavigationBarsCancelEventHandler NavigationBarsShowing { add { } remove { } }

        public event NavigationEventHandler NavigatedTo;

        public event QueryDocumentActionsEventHandler QueryDocumentActions;

        /// <summary>Adds a document that shows the control; the control is parented when first activated.</summary>
        public BaseDocument AddDocument(Control control)
        {
            var document = new Document(control);
            Documents.Add(document);
            return document;
        }

        /// <summary>Raises QueryDocumentActions and rebuilds the action buttons from its answer.</summary>
        public void UpdateDocumentActions()
        {
            if (header == null) return;
            var args = new QueryDocumentActionsEventArgs();
            QueryDocumentActions?.Invoke(this, args);

            // The old buttons are disposed later: this may run inside one of their Click handlers.
            var old = new List<Button>(actionButtons);
            actionButtons.Clear();
            foreach (Button b in old) header.Controls.Remove(b);
            if (host.IsHandleCreated)
                host.BeginInvoke(new Action(() => old.ForEach(b => b.Dispose())));
            else
                old.ForEach(b => b.Dispose());

            Document document = activeDocument;
            foreach (DocumentAction action in args.DocumentActions.All)
            {
                var button = new Button
                {
                    Text = action.Caption ?? string.Empty,
                    Image = action.Image,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    Enabled = action.CanExecute(document)
                };
                button.Click += (s, e) =>
                {
                    if (action.CanExecute(document)) action.Execute(document);
                };
                actionButtons.Add(button);
                header.Controls.Add(button);
            }
            PlaceActions();
        }

        internal override void AttachTo(ContainerControl newContainer)
        {
            if (container != null)
            {
                if (container is Form oldForm) oldForm.Load -= OnContainerReady;
                else container.HandleCreated -= OnContainerReady;
                container.Controls.Remove(host);
                host.Dispose();
                host = null;
                header = null;
                captionLabel = null;
                actionButtons.Clear();
                content = null;
            }
            container = newContainer;
            if (container == null) return;

            host = new Panel { Dock = DockStyle.Fill };
            content = new Panel { Dock = DockStyle.Fill };
            header = new Panel { Dock = DockStyle.Top, Height = HeaderHeight };
            captionLabel = new Label { AutoSize = true, Text = caption, UseMnemonic = false, Location = new Point(20, 16) };
            header.Controls.Add(captionLabel);
            // Docked controls are laid out from the last added: the header takes its edge, content the rest.
            host.Controls.Add(content);
            host.Controls.Add(header);
            container.Controls.Add(host);

            header.Resize += (s, e) => PlaceActions();
            foreach (Control bar in new Control[] { header, captionLabel })
            {
                bar.MouseDown += OnCaptionMouseDown;
                bar.MouseMove += OnCaptionMouseMove;
            }
            ApplyCaptionAppearance();

            if (container is Form form) form.Load += OnContainerReady;
            else container.HandleCreated += OnContainerReady;
        }

        /// <summary>Shows the first page when the container appears, unless a document is already active.</summary>
        private void OnContainerReady(object sender, EventArgs e)
        {
            ApplyCaptionAppearance();
            if (activeDocument != null)
            {
                UpdateDocumentActions();
                return;
            }
            BaseDocument first = null;
            foreach (IContentContainer item in ContentContainers.All)
            {
                if (item is PageGroup group && group.Items.First != null)
                {
                    first = group.Items.First;
                    break;
                }
            }
            first = first ?? Documents.First;
            if (first != null) Activate(first);
        }

        /// <summary>
        /// Shows the document. The control being left gets OnNavigatedFrom; then the new control is
        /// shown, NavigatedTo is raised, and the new control gets OnNavigatedTo with the same args
        /// (so with the Parameter the handler set); finally the action buttons are rebuilt.
        /// </summary>
        private bool Activate(BaseDocument target)
        {
            if (!(target is Document document) || !Documents.Contains(document)) return false;

            var args = new NavigationEventArgs();
            Document previous = activeDocument;
            if (previous != null && previous != document)
                (previous.Control as ISupportNavigation)?.OnNavigatedFrom(args);

            activeDocument = document;
            ShowActive();
            NavigatedTo?.Invoke(this, args);
            (document.Control as ISupportNavigation)?.OnNavigatedTo(args);
            UpdateDocumentActions();
            return true;
        }

        private void ShowActive()
        {
            if (content == null || activeDocument?.Control == null) return;
            Control page = activeDocument.Control;
            foreach (Control other in content.Controls)
                if (other != page) other.Visible = false;
            if (page.Parent != content)
            {
                page.Dock = DockStyle.Fill;
                content.Controls.Add(page);
            }
            page.Visible = true;
            page.BringToFront();
        }

        /// <summary>Centres the caption vertically and lines the action buttons up at the right of the caption bar.</summary>
        private void PlaceActions()
        {
            if (header == null) return;
            captionLabel.Top = Math.Max(0, (header.ClientSize.Height - captionLabel.Height) / 2);
            int x = header.ClientSize.Width - 16;
            for (int i = actionButtons.Count - 1; i >= 0; i--)
            {
                Button button = actionButtons[i];
                Size preferred = button.GetPreferredSize(Size.Empty);
                button.Size = new Size(Math.Max(88, preferred.Width + 8), Math.Max(36, preferred.Height));
                x -= button.Width;
                button.Location = new Point(x, Math.Max(0, (header.ClientSize.Height - button.Height) / 2));
                x -= 8;
            }
        }

        private void ApplyCaptionAppearance()
        {
            if (header == null) return;
            header.BackColor = AppearanceCaption.Options.UseBackColor ? AppearanceCaption.BackColor : Color.Empty;
            captionLabel.ForeColor = AppearanceCaption.Options.UseForeColor ? AppearanceCaption.ForeColor : Color.Empty;
            captionLabel.Font = AppearanceCaption.Options.UseFont && AppearanceCaption.Font != null
                ? AppearanceCaption.Font
                : new Font(container.Font.FontFamily, 15f);
            PlaceActions();
        }

        private void OnCaptionMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) dragStart = Control.MousePosition;
        }

        private void OnCaptionMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || AllowCaptionDragMove != DefaultBoolean.True) return;
            Form form = container?.FindForm();
            if (form == null) return;
            Point now = Control.MousePosition;
            form.Location = new Point(form.Left + now.X - dragStart.X, form.Top + now.Y - dragStart.Y);
            dragStart = now;
        }

        private sealed class ViewController : IBaseViewController
        {
            private readonly WindowsUIView view;

            internal ViewController(WindowsUIView view)
            {
                this.view = view;
            }

            public bool Activate(BaseDocument document) => view.Activate(document);
        }
    }
}
