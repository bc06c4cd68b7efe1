<%@ Page Language="C#" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Reflection" %>
<%@ Import Namespace="System.Web.UI.WebControls.WebParts" %>
<%@ Import Namespace="DiscussionRoll.DiscussionRollWP" %>
<%-- Stand-in for the SharePoint page that hosts the web part: a zone that renders it, SharePoint's tool pane
     (?ToolPaneView=2) with its editor parts and plain fields for its settings, and its personalization,
     kept in memory for the life of the site. --%>
<script runat="server">
    readonly DiscussionRollWP part = new DiscussionRollWP { ID = "DiscussionRollWP1", Title = "Discussion Roll" };
    EditorPartCollection editorParts;

    PropertyInfo[] Properties<T>() where T : Attribute
    {
        return part.GetType().GetProperties().Where(p => Attribute.IsDefined(p, typeof(T))).ToArray();
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        foreach (PropertyInfo p in Properties<PersonalizableAttribute>())
            if (Application[p.Name] != null)
                p.SetValue(part, Application[p.Name], null);
        zone.Controls.Add(part);
        // Mono's WebPart can't render itself (and its Part.Controls hides the tree): the zone renders its title and child controls.
        zone.SetRenderMethodDelegate((writer, container) =>
        {
            writer.Write("<h2>" + HttpUtility.HtmlEncode(part.Title) + "</h2>");
            foreach (Control child in ((Control)part).Controls)
                child.RenderControl(writer);
        });
        toolPane.Visible = Request.QueryString["ToolPaneView"] == "2";
        if (!toolPane.Visible)
            return;
        editorParts = part.CreateEditorParts();
        foreach (EditorPart editorPart in editorParts)
        {
            // what an EditorZone does: bind the editor part to the web part it edits
            typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editorPart, part);
            typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(editorPart, toolPane);
            editorPane.Controls.Add(editorPart);
        }
        foreach (PropertyInfo p in Properties<WebBrowsableAttribute>())
        {
            if (p.PropertyType != typeof(string) && p.PropertyType != typeof(bool))
                continue;
            WebDisplayNameAttribute name = (WebDisplayNameAttribute)Attribute.GetCustomAttribute(p, typeof(WebDisplayNameAttribute));
            fields.Controls.Add(new Label { Text = name.DisplayName, AssociatedControlID = p.Name });
            if (p.PropertyType == typeof(string))
                fields.Controls.Add(new TextBox { ID = p.Name, Text = (string)p.GetValue(part, null) });
            else
                fields.Controls.Add(new CheckBox { ID = p.Name, Checked = (bool)p.GetValue(part, null) });
            fields.Controls.Add(new LiteralControl("<br />"));
        }
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        if (toolPane.Visible && !IsPostBack)
            foreach (EditorPart editorPart in editorParts)
                editorPart.SyncChanges();
    }

    protected void Ok_Click(object sender, EventArgs e)
    {
        foreach (PropertyInfo p in Properties<WebBrowsableAttribute>())
        {
            Control field = fields.FindControl(p.Name);
            if (field is TextBox)
                p.SetValue(part, ((TextBox)field).Text, null);
            else if (field is CheckBox)
                p.SetValue(part, ((CheckBox)field).Checked, null);
        }
        foreach (EditorPart editorPart in editorParts)
            editorPart.ApplyChanges();
        foreach (PropertyInfo p in Properties<PersonalizableAttribute>())
            Application[p.Name] = p.GetValue(part, null);
        Response.Redirect(Request.Path);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Discussion Roll</title></head>
<body>
    <form id="form1" runat="server">
        <asp:ScriptManager ID="scriptManager" runat="server" />
        <a href="default.aspx?ToolPaneView=2">Edit Web Part</a>
        <asp:Panel ID="toolPane" runat="server">
            <asp:PlaceHolder ID="editorPane" runat="server" />
            <asp:PlaceHolder ID="fields" runat="server" />
            <asp:Button ID="ok" runat="server" Text="OK" OnClick="Ok_Click" />
        </asp:Panel>
        <asp:PlaceHolder ID="zone" runat="server" />
    </form>
</body>
</html>
