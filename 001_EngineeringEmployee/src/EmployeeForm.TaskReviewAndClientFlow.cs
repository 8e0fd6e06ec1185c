/*
 * Task-level and client-side workflow actions for the employee form. Review, Route, Transfer and
 * SubmitClient read the selected task through CurrentTask. Each builds option and note controls
 * and passes them to SubmitFields with a callback. Task actions send a named action through
 * RunTaskAction, and client actions send one through SendWorkflow. SubmitClient derives its
 * submission type from the task's clientStage. ClientFeedback lists the project's submissions and
 * maps the chosen operation to a view, transfer, reply or decide step.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
    /// <summary>
    /// The record of the task selected in the task list.
    /// </summary>
    object CurrentTask(){ var row=tasks.SelectedItem as Row; if(row==null||project==null)throw new Exception("请先选择项目和事项。"); return row.Data; }
    /// <summary>
    /// pass is true only when option index 1 is selected, so leaving index 0 selected sends
    /// pass=false.
    /// </summary>
    async Task Review(){
        var t=CurrentTask();
        var result=Options(new[]{"退回施工方补充","内部复检通过"});
        var note=Notes();
        await SubmitFields("内部复检",Api.Str(t,"title")+"\n须由非当前负责人的授权复检人员办理；通过不代表甲方验收。","确认提交复检结果",new[]{"复检结果","意见（必填）"},new Control[]{result,note},()=>RunTaskAction("task.review",new Dictionary<string,object>{{"pass",result.SelectedIndex==1},{"note",note.Text}}),null);
    }
    /// <summary>
    /// submitReview is true only for option index 0; index 1 sends false, taking the path that
    /// skips client review.
    /// </summary>
    async Task Route(){
        var t=CurrentTask();
        var route=Options(new[]{"先提交甲方复核","不提交甲方复核，进入待甲方验收"});
        var note=Notes();
        await SubmitFields("选择甲方复核路径",Api.Str(t,"title")+"\n两条路径最终都须甲方验收，不能跳过闭环条件。","确认设置甲方路径",new[]{"路径","原因（必填）"},new Control[]{route,note},()=>RunTaskAction("task.inspection_route",new Dictionary<string,object>{{"submitReview",route.SelectedIndex==0},{"note",note.Text}}),null);
    }
    /// <summary>
    /// Members receives the executor and manager role names, and the chosen person is sent under
    /// the key owner.
    /// </summary>
    async Task Transfer(){
        var t=CurrentTask();
        var owner=Members(new[]{"executor","manager"});
        var note=Notes();
        await SubmitFields("施工方负责人转接",Api.Str(t,"title")+"\n原处理记录与历史保留；不改变甲方办理人。","确认转接负责人",new[]{"新负责人","原因（必填）"},new Control[]{owner,note},()=>RunTaskAction("task.transfer",new Dictionary<string,object>{{"owner",Person(owner)},{"note",note.Text}}),null);
    }
    async Task SubmitClient()
    {
        var t = CurrentTask();
        var stage = Api.Str(t, "clientStage");
        // Only the clientStage values review and acceptance are accepted; any other value leaves
        // type empty and throws before a dialog opens.
        var type = stage == "review" ? "review" : stage == "acceptance" ? "acceptance" : "";
        if (type == "") throw new Exception("请先通过内部复检并选择甲方路径。");
        // The handler list uses client_review for a review and client_accept for an acceptance;
        // viewers is always sent as an empty array.
        var handler = Members(new[] { type == "review" ? "client_review" : "client_accept" });
        var note = Notes();
        await SubmitFields(type == "review" ? "提交甲方复核" : "提交甲方验收", Api.Str(t, "title") + "\n主机生成固定提交版本。本次只授权所选办理人；原件与历史保留。", "确认提交甲方", new[] { "甲方办理人", "提交说明（必填）" }, new Control[] { handler, note }, () => SendWorkflow("client.submit", new { source = Api.Str(t, "id"), type, handler = Person(handler), viewers = new string[0], note = note.Text }), null);
    }
    async Task ClientFeedback()
    {
        RequireProject();
        // Submissions come from the project's data object; a project without a submissions key
        // leaves the selector empty and triggers the exception below.
        var d = Api.Obj(Api.Obj(project)["data"]);
        var selector = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Each label joins the snapshot title, a type name and a status name; an unknown type
        // falls back to the third name, and any status other than pending or confirmed shows as
        // returned.
        if (d.ContainsKey("submissions")) foreach (var item in Api.Arr(d["submissions"])) { var s = Api.Obj(item)["snapshot"]; selector.Items.Add(new Row { Data = item, Label = Api.Str(s, "title") + " · " + (Api.Str(item, "type") == "acceptance" ? "甲方验收" : Api.Str(item, "type") == "review" ? "甲方复核" : "施工日志") + " · " + (Api.Str(item, "status") == "pending" ? "待办理" : Api.Str(item, "status") == "confirmed" ? "已确认" : "已退回") }); }
        if (selector.Items.Count == 0) throw new Exception("当前账号没有可查看的甲方提交。");
        selector.SelectedIndex = 0;
        var choice = Options(new[] { "查看固定版本", "甲方退回", "甲方确认", "甲方办理人转接", "施工方回复" });
        // Nothing happens when FormFields returns false.
        if (!FormFields("甲方办理与反馈", "仅展示当前账号获授权的提交。办理与转接权限由主机再次核验。", new[]{"提交版本","操作"}, new Control[]{selector,choice})) return;
        var entry = ((Row)selector.SelectedItem).Data; var snap = Api.Obj(entry)["snapshot"];
        // Option 0 only displays the snapshot's title and description and sends no workflow
        // message.
        if (choice.SelectedIndex == 0) { MessageBox.Show(this, Api.Str(snap,"title") + "\n\n" + Api.Str(snap,"description"), "固定提交版本"); return; }
        var note = Notes();
        ComboBox handler = null;
        Control[] fields=new Control[]{note}; string[] labels=new[]{"意见（必填）"};
        // Only the transfer option (index 3) adds a handler picker, with the role set by the
        // entry's type: client_accept for acceptance, otherwise client_review.
        if (choice.SelectedIndex == 3) { handler = Members(new[]{Api.Str(entry,"type")=="acceptance"?"client_accept":"client_review"}); labels=new[]{"新甲方办理人","原因（必填）"}; fields=new Control[]{handler,note}; }
        // Index 3 sends client.transfer and index 4 sends client.reply. Indexes 1 and 2 send
        // client.decide with pass true only for 2, so choosing index 1 sends pass=false.
        await SubmitFields(choice.Text, Api.Str(snap,"title") + "\n甲方复核确认不会代替最终验收；退回由当前施工方负责人接续。", "确认" + choice.Text, labels, fields, async () => { var id=Api.Str(entry,"id"); if(choice.SelectedIndex==3) await SendWorkflow("client.transfer", new { id, handler = Person(handler), note = note.Text }); else if(choice.SelectedIndex==4) await SendWorkflow("client.reply", new { id, note = note.Text }); else await SendWorkflow("client.decide", new { id, pass = choice.SelectedIndex==2, note = note.Text }); }, null);
    }
}
}
