/*
 * Runs the diary detail actions of the employee form: unlinking an attachment from a diary,
 * restoring a diary version, and exporting a chosen part of a diary. Unlinking and exporting are
 * written as explicit async state machines. AsyncTaskMethodBuilder starts each one, it pauses at
 * its single await, and it resumes in MoveNext. Restore uses plain async methods. Unlinking and
 * restoring ask for a reason through SubmitText, which calls back a submit delegate that checks
 * the note and posts a workflow through SendWorkflow. A true result closes the detail window.
 * Export fetches an export plan, then opens a modal dialog. Its ExportChoice object holds the
 * controls, busy flag and cancellation source that every handler shares.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
	public partial class EmployeeForm : Form {
		private sealed partial class DiaryAttachmentLinks {
			/// <summary>
			/// Detail window that is closed once an unlink is confirmed.
			/// </summary>
			public DetailWindow window;

			/// <summary>
			/// Diary being shown, which gives access to the form and the raw diary value.
			/// </summary>
			public DetailDiary diary;

			/// <summary>
			/// List of linked attachments; its selected Row is the attachment to unlink.
			/// </summary>
			public ListBox list;

			public Task RemoveSelected() {
				// State -1 means not yet run. Start runs MoveNext on the calling thread until the
				// first await that has not completed, and the returned task finishes when the
				// machine sets a result or an exception.
				RemoveAttachmentStateMachine machine = new RemoveAttachmentStateMachine { owner = this, builder = AsyncTaskMethodBuilder.Create(), state = -1 };
				machine.builder.Start(ref machine);
				return machine.builder.Task;
			}

			internal sealed partial class AttachmentRemoval {
				public DiaryAttachmentLinks links;

				public DetailWindow window;

				public DetailDiary diary;

				public Row attachment;

				/// <summary>
				/// Passed as the submit callback to SubmitText. A thrown exception, such as the
				/// blank-note check, reaches that caller through the returned task.
				/// </summary>
				public Task Submit(string note) {
					SubmitStateMachine machine = new SubmitStateMachine { removal = this, note = note, builder = AsyncTaskMethodBuilder.Create(), state = -1 };
					machine.builder.Start(ref machine);
					return machine.builder.Task;
				}

				[StructLayout(LayoutKind.Auto)]
				internal struct SubmitStateMachine : IAsyncStateMachine {
					/// <summary>
					/// -1 while running, 0 while waiting on the workflow request, -2 once finished.
					/// </summary>
					public int state;

					public AsyncTaskMethodBuilder builder;

					public AttachmentRemoval removal;

					public string note;

					/// <summary>
					/// Keeps the pending awaiter across the pause so the resumed call can read its
					/// result.
					/// </summary>
					private TaskAwaiter awaiter;

					void IAsyncStateMachine.MoveNext() {
						try {
							TaskAwaiter waiter;
							if(state != 0) {
								// A blank or whitespace note fails before any request is sent, so
								// nothing is removed.
								if(string.IsNullOrWhiteSpace(note)) {
									throw new Exception("请填写原因，尚未提交。");
								}
								EmployeeForm form = removal.diary.form;
								// The payload names the diary by its id and the attachment by the
								// id of the selected row's data.
								waiter = form.SendWorkflow("file.remove", new { kind = "diary", id = form.Id(removal.diary.value), file = form.Id(removal.attachment.Data), note = note }).GetAwaiter();
								// When the request has not finished, the machine records state 0
								// and registers itself as the continuation. The builder later
								// calls MoveNext again, which then takes the else branch.
								if(!waiter.IsCompleted) {
									state = 0;
									awaiter = waiter;
									builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
									return;
								}
							} else {
								waiter = awaiter;
								awaiter = default(TaskAwaiter);
								state = -1;
							}

							// Rethrows any failure of the workflow request, so it ends up in the
							// task through the catch below.
							waiter.GetResult();
						} catch(Exception error) {
							// State -2 is set before the exception is stored so that no later
							// MoveNext call is treated as a resume.
							state = -2;
							builder.SetException(error);
							return;
						}

						state = -2;
						builder.SetResult();
					}

					[DebuggerHidden]
					void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
						builder.SetStateMachine(stateMachine);
					}

				}

			}

			[StructLayout(LayoutKind.Auto)]
			internal struct RemoveAttachmentStateMachine : IAsyncStateMachine {
				public int state;

				public AsyncTaskMethodBuilder builder;

				public DiaryAttachmentLinks owner;

				private AttachmentRemoval removal;

				private TaskAwaiter<bool> awaiter;

				void IAsyncStateMachine.MoveNext() {
					try {
						TaskAwaiter<bool> waiter;
						if(state != 0) {
							// The removal object is built on first entry and copies the window,
							// diary and selection, so the callback does not depend on the list
							// changing later.
							removal = new AttachmentRemoval();
							removal.links = owner;
							removal.window = owner.window;
							removal.diary = owner.diary;
							// The as cast yields null both when nothing is selected and when the
							// item is not a Row. Either case throws before the reason prompt
							// opens.
							removal.attachment = owner.list.SelectedItem as Row;
							if(removal.attachment == null) {
								throw new Exception("请选择附件。");
							}
							// The removal's Submit is the callback SubmitText runs with the
							// entered note. The awaited bool shows whether the submission went
							// through.
							waiter = owner.diary.form.SubmitText("移除本日志附件关联", "填写原因；原件和历史保留", "确认移除本次关联", removal.Submit, null).GetAwaiter();
							if(!waiter.IsCompleted) {
								state = 0;
								awaiter = waiter;
								builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
								return;
							}
						} else {
							waiter = awaiter;
							awaiter = default(TaskAwaiter<bool>);
							state = -1;
						}

						// Only a true result closes the detail window. False leaves it open with
						// the list unchanged.
						if(waiter.GetResult()) {
							owner.window.f.Close();
						}
					} catch(Exception error) {
						state = -2;
						builder.SetException(error);
						return;
					}

					state = -2;
					builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
					builder.SetStateMachine(stateMachine);
				}

			}

		}

		private sealed class DetailWindow {
			public ResponsiveForm f;
		}

		/// <summary>
		/// Carries the owning form and the raw diary value, which the actions turn into an id
		/// through Id.
		/// </summary>
		private sealed class DetailDiary {
			public EmployeeForm form;

			public object value;
		}

		private sealed class VersionView {
			public DiaryAttachmentLinks links;

			public DetailWindow window;

			public DetailDiary diary;

			public string n;

			/// <summary>
			/// Reopens the diary detail at version n, with an empty third argument.
			/// </summary>
			public void Show(object s, EventArgs e) {
				diary.form.ShowDiaryDetail(diary.value, n, "");
			}

		}

		private sealed class VersionRestore {
			public VersionView view;

			public DiaryAttachmentLinks links;

			public DetailWindow window;

			public DetailDiary diary;

			public Button restore;

			/// <summary>
			/// The button is disabled for the whole prompt so a second click cannot start a second
			/// restore. The finally re-enables it only if it still exists, because a confirmed
			/// restore closes the window and may dispose it.
			/// </summary>
			public async void OnClick(object s, EventArgs e) {
				restore.Enabled = false;
				try {
					if(await diary.form.SubmitText("恢复日志版本", "填写原因；当前版本和原件仍保留。", "确认恢复此日志版本", SubmitRestore, null)) {
						window.f.Close();
					}
				} finally {
					if(!restore.IsDisposed) {
						restore.Enabled = true;
					}
				}
			}

			/// <summary>
			/// Runs inside SubmitText. A blank note and a non-numeric n (Convert.ToInt32 throws)
			/// both fail before the workflow is posted.
			/// </summary>
			public async Task SubmitRestore(string note) {
				if(string.IsNullOrWhiteSpace(note)) {
					throw new Exception("请填写原因，尚未提交。");
				}
				await diary.form.SendWorkflow("diary.restore", new { id = diary.form.Id(diary.value), version = Convert.ToInt32(view.n), note = note });
			}

		}

		/// <summary>
		/// Values shared by the export dialog and its request. An empty version or submission means
		/// that filter is not used.
		/// </summary>
		private sealed class ExportContext {
			public string projectId;

			public string @record;

			public Dictionary<string, object> plan;

			public EmployeeForm owner;

			public string version;

			public string submission;

		}

		private sealed class ExportWindow {
			public ResponsiveForm form;

		}

		private sealed class ExportChoice {
			public ExportWindow window;

			public ExportContext context;

			public FlowLayoutPanel panel;

			public CheckBox body;

			public ComboBox format;

			public CheckedListBox sections;

			public CheckedListBox originals;

			public CheckBox manifest;

			public Label result;

			public FlowLayoutPanel presets;

			public Action<bool, bool> choose;

			public Button generate;

			/// <summary>
			/// Not null only while a generation is running, which is how cancel tells "stop the
			/// request" apart from "close the dialog".
			/// </summary>
			public CancellationTokenSource current;

			public bool busyExport;

			public Action update;

			/// <summary>
			/// Each preset is an AutoSize button in the presets panel that runs its action on
			/// click.
			/// </summary>
			public void AddPreset(string text, Action fn) {
				Button button = new Button{
					Text = text,
					AutoSize = true
				};
				button.Click += delegate {
					fn();
				};
				presets.Controls.Add(button);
			}

			/// <summary>
			/// Sections follow withBody and originals follow withOriginals. The manifest is always
			/// unchecked, so every preset starts without it.
			/// </summary>
			public void SetAll(bool withBody, bool withOriginals) {
				body.Checked = withBody;
				for(int i = 0; i < sections.Items.Count; i++) {
					sections.SetItemChecked(i, withBody);
				}

				for(int i = 0; i < originals.Items.Count; i++) {
					originals.SetItemChecked(i, withOriginals);
				}

				manifest.Checked = false;
			}

			public void BodyOnly() {
				choose(true, false);
			}

			public void OriginalsOnly() {
				choose(false, true);
			}

			public void SelectAll() {
				choose(true, true);
			}

			public void ClearAll() {
				choose(false, false);
			}

			public void UpdateSummary() {
				// Adds up the "size" field of the checked originals. For example, checked items of
				// 1200 and 300 give 1500 B.
				long size = originals.CheckedItems.Cast<Row>().Sum(x => Convert.ToInt64(EmployeeForm.Map(x.Data)["size"]));
				// While an export runs, the summary is not rewritten, so the progress or cancel
				// message stays visible.
				if(!busyExport) {
					result.Text = (body.Checked ? format.Text + "正文 " + sections.CheckedItems.Count + " 个栏目" : "不含正文") + "；原件 " + originals.CheckedItems.Count + " 项，" + size + " B（正文体量生成后确认）";
				}

				// Generate needs a body with at least one section, at least one original, or the
				// manifest. Body checked with no sections and nothing else leaves it disabled.
				generate.Enabled = !busyExport && (body.Checked && sections.CheckedItems.Count > 0 || originals.CheckedItems.Count > 0 || manifest.Checked);
			}

			public void OnBodyChanged(object s, EventArgs e) {
				sections.Enabled = body.Checked;
				format.Enabled = body.Checked;
				update();
			}

			public void OnSectionCheck(object s, ItemCheckEventArgs e) {
				// ItemCheck fires before the checked state changes, so the update is posted with
				// BeginInvoke to read CheckedItems after the change.
				window.form.BeginInvoke(update);
			}

			public void OnOriginalCheck(object s, ItemCheckEventArgs e) {
				window.form.BeginInvoke(update);
			}

			public void OnManifestChanged(object s, EventArgs e) {
				update();
			}

			public void OnFormatChanged(object s, EventArgs e) {
				update();
			}

			public void OnCancelClick(object s, EventArgs e) {
				if(current != null) {
					current.Cancel();
				} else {
					window.form.Close();
				}
			}

			/// <summary>
			/// While busy, closing is refused and the request is cancelled instead. The dialog can
			/// close once the generate handler's finally clears busyExport.
			/// </summary>
			public void OnClosing(object s, FormClosingEventArgs e) {
				if(busyExport) {
					current.Cancel();
					e.Cancel = true;
					result.Text = "正在取消请求，请等待确认。";
				}
			}

			public async void OnGenerateClick(object s, EventArgs e) {
				// Stops a second concurrent export; the button is also disabled while busy.
				if(busyExport) {
					return;
				}

				try {
					try {
						// A null format means no body. SelectedIndex 1 is PDF, and any other index
						// is Word (docx).
						string bodyFormat = body.Checked ? format.SelectedIndex == 1 ? "pdf" : "docx" : null;
						IEnumerable<string> keys = body.Checked ? sections.CheckedItems.Cast<Row>().Select(SectionKey) : new string[0];
						Dictionary<string, object> selection = DiaryExportChoice.Selection(context.plan, bodyFormat, keys, originals.CheckedItems.Cast<Row>().Select(AttachmentId), manifest.Checked);
						// Any original or the manifest turns the output into a zip. For example, a
						// PDF body alone saves as .pdf, while the same body plus one attachment
						// saves as .zip.
						bool packed = originals.CheckedItems.Count > 0 || manifest.Checked;
						string extension = packed ? "zip" : format.SelectedIndex == 1 ? "pdf" : "docx";
						using(SaveFileDialog picker = new SaveFileDialog()) {
							picker.FileName = "施工日志-选择导出." + extension;
							picker.Filter = "所选导出文件|*." + extension;
							picker.OverwritePrompt = true;
							if(picker.ShowDialog(window.form) != DialogResult.OK) {
								// Returning here still runs the outer finally, which resets the
								// controls. The busy state was never set.
								return;
							}

							// Hashes any file already at the chosen path before the request, so
							// SaveVerified receives that earlier hash, or null when there is no
							// file.
							string previous = File.Exists(picker.FileName) ? Api.Hash(File.ReadAllBytes(picker.FileName)) : null;
							busyExport = true;
							current = new CancellationTokenSource();
							panel.Enabled = false;
							generate.Enabled = false;
							result.Text = "正在生成并核对所选内容…";
							byte[] data = await context.owner.api.Bytes(DiaryExportChoice.Request(context.projectId, context.@record, context.version, context.submission, selection), "GET", null, "application/json", null, true, current.Token);
							// A cancel that arrives after the bytes have come back still aborts
							// before saving, so a cancelled export never writes the file.
							current.Token.ThrowIfCancellationRequested();
							DiaryExportChoice.SaveVerified(picker.FileName, data, previous);
							result.Text = "已保存并回读核验：" + data.Length + " B；SHA-256 " + Api.Hash(data);
							context.owner.status.Text = "所选施工日志导出已保存并核验。";
						}
					} catch(OperationCanceledException) {
						result.Text = "请求已取消，未保存本次文件。";
					} catch(Exception error) {
						result.Text = "未完成：" + error.Message;
					}
				} finally {
					busyExport = false;
					if(current != null) {
						current.Dispose();
						current = null;
					}

					panel.Enabled = true;
					// Same enable rule as UpdateSummary, reapplied because the panel was disabled
					// during the request.
					generate.Enabled = body.Checked && sections.CheckedItems.Count > 0 || originals.CheckedItems.Count > 0 || manifest.Checked;
				}
			}

			private static string SectionKey(Row x) {
				return Api.Str(x.Data, "key");
			}

			private string AttachmentId(Row x) {
				return context.owner.Id(x.Data);
			}

		}

		private sealed class CategoryPreset {
			public ExportChoice choice;

			public string category;

			/// <summary>
			/// Checks only the originals whose category matches and never unchecks the rest, so
			/// category presets add to the current selection. Each SetItemChecked raises ItemCheck,
			/// which refreshes the summary.
			/// </summary>
			public void Select() {
				for(int i = 0; i < choice.originals.Items.Count; i++) {
					if(Api.Str(((Row)choice.originals.Items[i]).Data, "category") == category) {
						choice.originals.SetItemChecked(i, true);
					}
				}
			}

		}

		[StructLayout(LayoutKind.Auto)]
		private struct ExportDiaryStateMachine : IAsyncStateMachine {
			public int state;

			public AsyncTaskMethodBuilder builder;

			public EmployeeForm form;

			public object diary;

			public string version;

			public string submission;

			public Form owner;

			private ExportContext context;

			private TaskAwaiter<object> awaiter;

			void IAsyncStateMachine.MoveNext() {
				try {
					TaskAwaiter<object> waiter;
					if(state != 0) {
						context = new ExportContext();
						context.version = version;
						context.submission = submission;
						context.owner = form;
						context.projectId = form.Id(form.project);
						// Without a submission, the record is the diary's own id. With one, it is
						// the diary's "source" field.
						context.@record = context.submission == "" ? form.Id(diary) : Api.Str(diary, "source");
						// Version and submission are appended only when they are not empty. For
						// example, record r1, version 3 and no submission gives
						// "record=r1&version=3".
						string query = "record=" + Uri.EscapeDataString(context.@record)
							+ (context.version == "" ? "" : "&version=" + Uri.EscapeDataString(context.version))
							+ (context.submission == "" ? "" : "&submission=" + Uri.EscapeDataString(context.submission));
						waiter = form.api.Call("/api/projects/" + Uri.EscapeDataString(context.projectId) + "/diary-export-plan?" + query, null).GetAwaiter();
						if(!waiter.IsCompleted) {
							state = 0;
							awaiter = waiter;
							builder.AwaitUnsafeOnCompleted(ref waiter, ref this);
							return;
						}
					} else {
						waiter = awaiter;
						awaiter = default(TaskAwaiter<object>);
						state = -1;
					}

					// The plan supplies bodyFields, attachments, title and versionLabel for the
					// dialog.
					context.plan = EmployeeForm.Map(waiter.GetResult());
					ExportWindow window = new ExportWindow();
					window.form = new ResponsiveForm {
						Text = "选择导出施工日志",
						Size = new Size(760, 720),
						MinimumSize = new Size(650, 580),
						Font = form.Font,
						BackColor = form.canvas,
						StartPosition = FormStartPosition.CenterParent,
						Icon = form.Icon
					};
					// The dialog form is disposed after ShowDialog returns, and also if building
					// the controls throws.
					try {
						ExportChoice choice = new ExportChoice();
						choice.window = window;
						choice.context = context;
						choice.panel = new FlowLayoutPanel{
							Dock = DockStyle.Fill,
							AutoScroll = true,
							FlowDirection = FlowDirection.TopDown,
							WrapContents = false,
							Padding = new Padding(16)
						};
						choice.body = new CheckBox{
							Text = "导出日志正文",
							Checked = true,
							AutoSize = true
						};
						choice.format = form.Options("Word", "PDF");
						choice.sections = new CheckedListBox{
							Width = 680,
							Height = 190,
							CheckOnClick = true
						};
						// Each body field becomes a section row that starts checked, while
						// originals start unchecked.
						foreach(object field in Api.Arr(context.plan["bodyFields"])) {
							choice.sections.Items.Add(new Row{
								Data = field,
								Label = Api.Str(field, "label")
							}, true);
						}

						choice.originals = new CheckedListBox{
							Width = 680,
							Height = 210,
							CheckOnClick = true
						};
						foreach(object attachment in Api.Arr(context.plan["attachments"])) {
							choice.originals.Items.Add(new Row{
								Data = attachment,
								Label = Api.Str(attachment, "category") + " · " + Api.Str(attachment, "name") + " · " + Api.Str(attachment, "size") + " B"
							});
						}

						choice.manifest = new CheckBox{
							Text = "附带本次所选附件清单（不列出未选附件）",
							AutoSize = true
						};
						choice.result = new Label{
							Width = 680,
							Height = 70,
							ForeColor = form.ink
						};
						choice.presets = new FlowLayoutPanel{
							Width = 680,
							AutoSize = true,
							MinimumSize = new Size(680, 45)
						};
						Action<string, Action> addPreset = choice.AddPreset;
						choice.choose = choice.SetAll;
						addPreset("仅正文", choice.BodyOnly);
						addPreset("仅附件", choice.OriginalsOnly);
						addPreset("全选", choice.SelectAll);
						addPreset("清空", choice.ClearAll);
						string[] all = new string[] {
							"图片",
							"视频",
							"文档",
							"其他"
						};
						// Adds one preset per fixed category; each checks the originals whose
						// category equals that text.
						for(int index = 0; index < all.Length; index++) {
							CategoryPreset preset = new CategoryPreset();
							preset.choice = choice;
							preset.category = all[index];
							addPreset("选择" + preset.category, preset.Select);
						}

						FlowLayoutPanel buttons = new FlowLayoutPanel{
							Dock = DockStyle.Bottom,
							Height = 55
						};
						choice.generate = new Button{
							Text = "生成并保存所选内容",
							AutoSize = true
						};
						Button cancel = new Button{
							Text = "取消生成",
							AutoSize = true
						};
						buttons.Controls.Add(choice.generate);
						buttons.Controls.Add(cancel);
						choice.current = null;
						choice.busyExport = false;
						// update is assigned before the event handlers are attached, so every
						// handler that calls it finds it set.
						choice.update = choice.UpdateSummary;
						choice.body.CheckedChanged += choice.OnBodyChanged;
						choice.sections.ItemCheck += choice.OnSectionCheck;
						choice.originals.ItemCheck += choice.OnOriginalCheck;
						choice.manifest.CheckedChanged += choice.OnManifestChanged;
						choice.format.SelectedIndexChanged += choice.OnFormatChanged;
						cancel.Click += choice.OnCancelClick;
						window.form.FormClosing += choice.OnClosing;
						choice.generate.Click += choice.OnGenerateClick;
						choice.panel.Controls.Add(new Label{
							Text = Api.Str(context.plan, "title") + "\n" + Api.Str(context.plan, "versionLabel") + "\n只导出勾选内容，原始Word是独立文档附件。",
							Width = 680,
							Height = 80
						});
						choice.panel.Controls.Add(choice.presets);
						choice.panel.Controls.Add(choice.body);
						choice.panel.Controls.Add(choice.format);
						choice.panel.Controls.Add(choice.sections);
						choice.panel.Controls.Add(new Label{
							Text = "逐项选择原件",
							AutoSize = true
						});
						choice.panel.Controls.Add(choice.originals);
						choice.panel.Controls.Add(choice.manifest);
						choice.panel.Controls.Add(choice.result);
						window.form.Controls.Add(choice.panel);
						window.form.Controls.Add(buttons);
						// Fills the summary and sets generate's enabled state before the dialog
						// appears.
						choice.update();
						// Blocks until the dialog closes, so the export task completes only after
						// the user is done with it.
						window.form.ShowDialog(owner);
					} finally {
						if(window.form != null) {
							window.form.Dispose();
						}
					}
				} catch(Exception error) {
					state = -2;
					builder.SetException(error);
					return;
				}

				state = -2;
				builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine) {
				builder.SetStateMachine(stateMachine);
			}
		}

		/// <summary>
		/// Starts the export machine. The owner form is the parent of the modal export dialog.
		/// </summary>
		private Task ExportDiary(object diary, string version, string submission, Form owner) {
			ExportDiaryStateMachine machine = new ExportDiaryStateMachine { form = this, diary = diary, version = version, submission = submission, owner = owner, builder = AsyncTaskMethodBuilder.Create(), state = -1 };
			machine.builder.Start(ref machine);
			return machine.builder.Task;
		}

		private sealed partial class dp {
			public ComboBox handler;

			public TextBox note;

			public EmployeeForm apo;

			public object diary;
		}

	}
}
