<%@ Control Language="C#" AutoEventWireup="true" Inherits="DiscussionRoll.DiscussionRollWP.DiscussionRollWPUserControl" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<SharePoint:ScriptLink ID="scriptLink1" runat="server" />
<SharePoint:ScriptLink ID="scriptLink2" runat="server" />
<SharePoint:ScriptLink ID="scriptLink5" runat="server" />
<script type="text/javascript">
    function ValidateReply(textBoxId) {
        if (document.getElementById(textBoxId).value.replace(/\s/g, "") == "") {
            alert("Please write your reply.");
            return false;
        }
        return true;
    }
    function HideShow(divId, textBoxId) {
        var div = document.getElementById(divId);
        div.style.display = div.style.display == "none" ? "block" : "none";
        if (div.style.display == "block") document.getElementById(textBoxId).focus();
        return false;
    }
    function HideShowReply(buttonId, divId, textBoxId) { return HideShow(divId, textBoxId); }
    function HideShowUpdateReply(buttonId, divId, textBoxId) { return HideShow(divId, textBoxId); }
</script>
<asp:UpdatePanel ID="insertReply" runat="server">
    <ContentTemplate>
        <asp:Repeater ID="repeater" runat="server" OnItemDataBound="repeater_ItemDataBound" OnItemCommand="repeater_ItemCommand">
            <ItemTemplate>
                <div class="post">
                    <img id="imageUser" runat="server" src='<%# Eval("PictureUrl") %>' alt="" width="48" height="48" />
                    <a href='<%# Eval("SiteUrl") %>'><asp:Label ID="lblPostedBy" runat="server" Text='<%# Eval("Editor") %>' /></a>
                    <b><%# Eval("Title") %></b> in <%# Eval("ListDiscusName") %>, <%# Eval("Modified") %>
                    <div><asp:Label ID="lblBody" runat="server" Text='<%# Eval("Body") %>' /></div>
                    <asp:LinkButton ID="lnkReplies" runat="server" CommandName="cmReplies" CommandArgument='<%# Eval("FolderCTID") %>' Text='<%# Eval("ItemChildCount", "{0} replies") %>' />
                    <asp:ImageButton ID="imgReply" runat="server" AlternateText="Reply" ImageUrl="/_layouts/images/reply.gif" />
                    <asp:ImageButton ID="btlUpdateReply" runat="server" AlternateText="Edit" ImageUrl="/_layouts/images/edit.gif" />
                    <asp:LinkButton ID="lnkDelete" runat="server" CommandName="cmDelete" Text="Delete" />
                    <div id="divPostReply" runat="server" style="display:none">
                        <asp:TextBox ID="txtReply" runat="server" TextMode="MultiLine" />
                        <asp:Button ID="btnSubmitReply" runat="server" CommandName="SubmitReply" Text="Reply" />
                    </div>
                    <div id="divUpdateReply" runat="server" style="display:none">
                        <asp:TextBox ID="txbUpdateReply" runat="server" TextMode="MultiLine" />
                        <asp:Button ID="btnUpdateReplySubmit" runat="server" CommandName="cmUpdateReplySubmit" Text="Save" />
                    </div>
                    <asp:Label ID="lblFolderID" runat="server" Visible="false" Text='<%# Eval("FolderID") %>' />
                    <asp:Label ID="lblFileDirRef" runat="server" Visible="false" Text='<%# Eval("FileDirRef") %>' />
                    <asp:Label ID="lblReplyID" runat="server" Visible="false" Text='<%# Eval("ReplyID") %>' />
                    <asp:Label ID="lblIsSubject" runat="server" Visible="false" Text='<%# Eval("IsSubject") %>' />
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </ContentTemplate>
</asp:UpdatePanel>
