/*
 * Drives the shared transfer window from the test thread by running every control access on the
 * form's UI thread through Invoke. Reflection reads the window's inner fields and calls its event
 * handlers directly in place of real input. Polling waits let navigation, queue entries and file
 * changes settle. Each test gets fresh remote and local folders from the session, writes files
 * into them directly, and then checks the panes, the transfer queue and the disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Communications.Dialogs;
using Tests.Transfer;
using TransferConnector;
using TransferConnector.Controls;
using TransferConnector.Interfaces;
using TransferConnector.LocalModel;
using TransferConnector.RemoteModel;
using Communications.Utils;
using TransferConnector.Utils;
using Xunit;

namespace Tests.Window
{
    /// <summary>
    /// The transfer window on its own UI thread, connected to the host process through the relay,
    /// driven through its panes' buttons and lists. Message boxes and the overwrite prompt are
    /// answered as a user would.
    /// </summary>
    [Collection("transfer")]
    public class WindowTests
    {
        /// <summary>
        /// Shared by the "transfer" collection, so its tests run one after another against one
        /// window and relay.
        /// </summary>
        private readonly TransferSession _session;
        private readonly MainForm _form;
        private readonly string _remote;
        private readonly string _local;

        /// <summary>
        /// xUnit makes a new instance for each test, so this wait runs before every test. It holds
        /// until both panes show a folder and neither is still navigating, so no test starts
        /// against a half-loaded window.
        /// </summary>
        public WindowTests(TransferSession session)
        {
            _session = session;
            // The tests write into these folders on disk and then expect to see the files through
            // the remote and local panes.
            _remote = session.NewFolder(true);
            _local = session.NewFolder(false);
            _form = session.Window;
            WaitFor(() => On(() => Remote.CurrentShellItem != null && Local.CurrentShellItem != null
                && !Field<bool>(Remote, "navigateInProgress") && !Field<bool>(Local, "navigateInProgress")));
        }

        private RemoteFileSystemControl RemotePane => On(() => Field<RemoteFileSystemControl>(_form, "remoteFileSystemControl1"));

        private FSListView Remote => On(() => Field<RemoteFileSystemControl>(_form, "remoteFileSystemControl1").fsListView1);
        private FSListView Local => On(() => _form.LocalFileSystemControl1.fsListView1);

        /// <summary>
        /// Control members are read and changed only on the form's thread. Invoke blocks until func
        /// has run there and returns its result. Callers that only act return 0, because this takes
        /// a Func.
        /// </summary>
        private T On<T>(Func<T> func) => (T)_form.Invoke(func);

        /// <summary>
        /// Looks up an instance field of the object's runtime type by name, public or not. Private
        /// fields declared on a base class are not found this way.
        /// </summary>
        private static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Polls every 100 ms and fails the test once the deadline passes; the default 30 s allows
        /// about 300 polls. The condition runs on the calling thread, so callers wrap UI reads in
        /// On.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Display texts of the view's inner list in their current order.
        /// </summary>
        private string[] Rows(FSListView view) =>
            On(() => Field<ListView>(view, "listView1").Items.Cast<ListViewItem>().Select(x => x.Text).ToArray());

        /// <summary>
        /// Types the path into the pane's address box and presses Enter.
        /// </summary>
        private void TypeAddress(UserControl pane, FSListView view, string path)
        {
            On(() =>
            {
                var box = Field<FolderBrowserCombobox>(pane, "navAddressBox");
                box.Text = path;
                // Sets the text, then calls the key handler with Enter directly, since no real key
                // event reaches the box.
                pane.GetType().GetMethod("navAddressBox_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pane, new object[] { box, new KeyEventArgs(Keys.Enter) });
                return 0;
            });
            // The current path, with any trailing slash trimmed, must equal path exactly; for
            // example "/a/b/" counts as "/a/b". A path passed with a trailing slash therefore
            // never matches.
            WaitFor(() => On(() => view.CurrentShellItem?.Path.TrimEnd('/') == path && !Field<bool>(view, "navigateInProgress")));
        }

        private void OpenRemote(string path) => TypeAddress(RemotePane, Remote, path);

        private void OpenLocal(string path) => TypeAddress(_form.LocalFileSystemControl1, Local, path);

        private void Select(FSListView view, params string[] names)
        {
            // Waits until navigation has ended and every name is listed, so the selection is not
            // made against the old folder.
            WaitFor(() => !On(() => Field<bool>(view, "navigateInProgress")) && names.All(Rows(view).Contains));
            On(() =>
            {
                foreach (ListViewItem row in Field<ListView>(view, "listView1").Items)
                    row.Selected = names.Contains(row.Text);
                return 0;
            });
            // A short pause after the selection change, before the next step acts on it.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Clicks the button or tool strip item once it is enabled, as a user would.
        /// </summary>
        private void Click(object owner, string name)
        {
            // The control is looked up once and then polled until enabled. Anything other than a
            // ToolStripItem is cast to Button.
            var control = Field<object>(owner, name);
            WaitFor(() => On(() => control is ToolStripItem item ? item.Enabled : ((Button)control).Enabled));
            On(() =>
            {
                if (control is ToolStripItem item)
                    item.PerformClick();
                else
                    ((Button)control).PerformClick();
                return 0;
            });
        }

        /// <summary>
        /// Commits a label edit by calling the list's after-edit handler with the row's index and
        /// the new label, skipping the editor. The row is found by its current text, and First
        /// throws if no row has it.
        /// </summary>
        private void EndLabelEdit(FSListView view, string label, string editedRow)
        {
            On(() =>
            {
                var list = Field<ListView>(view, "listView1");
                var handler = typeof(FSListView).GetMethod("ListView1_AfterLabelEdit", BindingFlags.NonPublic | BindingFlags.Instance);
                var row = list.Items.Cast<ListViewItem>().First(x => x.Text == editedRow);
                handler.Invoke(view, new object[] { list, new LabelEditEventArgs(row.Index, label) });
                return 0;
            });
        }

        /// <summary>
        /// Types the label into the list view's open label editor and presses Enter in it, as a
        /// user does.
        /// </summary>
        private void TypeLabel(FSListView view, string label)
        {
            On(() =>
            {
                // Mono's editor is a text box inside the list view's item control.
                var list = Field<ListView>(view, "listView1");
                var items = (Control)typeof(ListView).GetField("item_control", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
                // Needs an edit already open: Single throws unless exactly one editor box is
                // visible.
                var editor = items.Controls.OfType<TextBox>().Single(x => x.Visible);
                editor.Text = label;
                // OnKeyDown is protected, so reflection raises the Enter key press on the editor,
                // which reaches its key handlers as typing would.
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(editor, new object[] { new KeyEventArgs(Keys.Enter) });
                return 0;
            });
        }

        private void Key(FSListView view, Keys key)
        {
            On(() =>
            {
                // Feeds the key to the view's preview handler as if pressed in the list.
                var handler = typeof(FSListView).GetMethod("ListView1_PreviewKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                handler.Invoke(view, new object[] { Field<ListView>(view, "listView1"), new PreviewKeyDownEventArgs(key) });
                return 0;
            });
        }

        /// <summary>
        /// Answers the next modal window of the given type, as a click on its button would.
        /// </summary>
        private Task Answer(string typeName, Action<Form> answer)
        {
            // Runs on a pool thread and must be started before the action that opens the dialog. A
            // modal dialog opened inside Click's Invoke keeps that call from returning until the
            // dialog closes, so the answer has to come from elsewhere. The first visible form
            // whose type name contains typeName is answered on its own thread. Callers wait on the
            // task with a timeout.
            return Task.Run(() =>
            {
                Form dialog = null;
                WaitFor(() => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains(typeName) && f.Visible))) != null);
                dialog.Invoke(new Action(() => answer(dialog)));
            });
        }

        /// <summary>
        /// The last QueueControl in the queue panel, or null when the panel holds none.
        /// </summary>
        private QueueControl LastQueueEntry() =>
            On(() => Field<FlowLayoutPanel>(_form, "queueList").Controls.OfType<QueueControl>().LastOrDefault());

        /// <summary>
        /// Both the status text and a full progress bar are required before an entry counts as
        /// done.
        /// </summary>
        private void WaitCompleted(QueueControl entry) =>
            WaitFor(() => On(() => Field<Label>(entry, "statusLabel").Text) == "Completed" && On(() => Field<ProgressBar>(entry, "progressBar1").Value) == 100);

        [Fact]
        public void OpensAndBrowsesBothSides()
        {
            Click(RemotePane, "homeButton");
            Click(_form.LocalFileSystemControl1, "homeButton");
            // The remote home is the PC view, which lists "Desktop"; the local home is the user
            // profile folder.
            WaitFor(() => On(() => Remote.CurrentShellItem.IsPC && !Field<bool>(Remote, "navigateInProgress")));
            Assert.True(Remote.CurrentShellItem.IsPC);
            Assert.Contains("Desktop", Rows(Remote));
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Local.CurrentShellItem.Path);

            Directory.CreateDirectory(Path.Combine(_remote, "inner"));
            File.WriteAllText(Path.Combine(_remote, "r.txt"), "r");
            OpenRemote(_remote);
            // Sorted here because the listing order is not part of what is checked.
            Assert.Equal(new[] { "inner", "r.txt" }, Rows(Remote).OrderBy(x => x));
            Click(RemotePane, "levelUpButton");
            // Going up shows the parent, which lists the test folder by name; back then returns to
            // it.
            WaitFor(() => Rows(Remote).Contains(Path.GetFileName(_remote)));
            Click(RemotePane, "backButton");
            WaitFor(() => Rows(Remote).Contains("r.txt"));

            File.WriteAllText(Path.Combine(_local, "l.txt"), "l");
            OpenLocal(_local);
            Assert.Equal(new[] { "l.txt" }, Rows(Local));
        }

        [Fact]
        public void CreatesRenamesAndDeletesOnBothSides()
        {
            Directory.CreateDirectory(Path.Combine(_remote, "taken"));
            Directory.CreateDirectory(Path.Combine(_local, "taken"));
            OpenRemote(_remote);
            OpenLocal(_local);
            // The same create, rename and delete steps run once against the remote pane and once
            // against the local pane.
            foreach (var (pane, view, folder) in new[] { ((UserControl)RemotePane, Remote, _remote), (_form.LocalFileSystemControl1, Local, _local) })
            {
                Click(pane, "newFolderButton");
                WaitFor(() => Rows(view).Contains("New folder"));
                // A name in use is refused, and the new row is edited again.
                var edited = "";
                // Records which row the next edit opens on, to show that the refused name sends
                // the edit back to "New folder".
                LabelEditEventHandler editStarted = (s, e) => edited = Field<ListView>(view, "listView1").Items[e.Item].Text;
                On(() => { Field<ListView>(view, "listView1").BeforeLabelEdit += editStarted; return 0; });
                // Started before typing, because refusing "taken" shows a modal message box.
                var refused = Answer("MessageBox", dialog => dialog.DialogResult = DialogResult.OK);
                TypeLabel(view, "taken");
                Assert.True(refused.Wait(30000));
                On(() => { Field<ListView>(view, "listView1").BeforeLabelEdit -= editStarted; return 0; });
                Assert.Equal("New folder", edited);
                TypeLabel(view, "made");
                WaitFor(() => Directory.Exists(Path.Combine(folder, "made")) && Rows(view).Contains("made"));

                // An Escape pressed outside an edit does not cancel the next one.
                Key(view, Keys.Escape);
                Select(view, "made");
                // Starts the rename through the view's context menu item, then commits it
                // directly.
                Click(view, "renameToolStripMenuItem");
                EndLabelEdit(view, "renamed", "made");
                WaitFor(() => Directory.Exists(Path.Combine(folder, "renamed")) && !Directory.Exists(Path.Combine(folder, "made")));

                WaitFor(() => Rows(view).Contains("renamed"));
                Select(view, "renamed");
                // The delete confirmation is answered Yes before the click that shows it.
                var confirm = Answer("MessageBox", dialog => dialog.DialogResult = DialogResult.Yes);
                Click(pane, "deleteButton");
                Assert.True(confirm.Wait(30000));
                WaitFor(() => !Directory.Exists(Path.Combine(folder, "renamed")));
            }
        }

        [Fact]
        public void DownloadsAndUploadsFilesAndFoldersThroughTheQueue()
        {
            // A 300000-byte download; big.bin below is 64 MiB, that is 67108864 bytes.
            File.WriteAllBytes(Path.Combine(_remote, "down.bin"), new byte[300000]);
            Directory.CreateDirectory(Path.Combine(_remote, "downdir"));
            File.WriteAllText(Path.Combine(_remote, "downdir", "x.txt"), "x");
            File.WriteAllText(Path.Combine(_local, "up.txt"), "up");
            Directory.CreateDirectory(Path.Combine(_local, "updir"));
            File.WriteAllText(Path.Combine(_local, "updir", "y.txt"), "y");
            File.WriteAllBytes(Path.Combine(_local, "big.bin"), new byte[64 * 1024 * 1024]);
            OpenRemote(_remote);
            OpenLocal(_local);

            foreach (var name in new[] { "down.bin", "downdir" })
            {
                Select(Remote, name);
                Click(RemotePane, "downloadButton");
                // Waits for a queue entry whose name starts with the item's name, so an older
                // entry is not mistaken for this one.
                WaitFor(() => LastQueueEntry() != null && On(() => Field<Label>(LastQueueEntry(), "nameLabel").Text).StartsWith(name));
                WaitCompleted(LastQueueEntry());
            }
            Assert.Equal(300000, new FileInfo(Path.Combine(_local, "down.bin")).Length);
            Assert.Equal("x", File.ReadAllText(Path.Combine(_local, "downdir", "x.txt")));

            foreach (var name in new[] { "up.txt", "updir" })
            {
                Select(Local, name);
                Click(_form.LocalFileSystemControl1, "uploadButton");
                WaitFor(() => On(() => Field<Label>(LastQueueEntry(), "nameLabel").Text).StartsWith(name));
                WaitCompleted(LastQueueEntry());
            }
            Assert.Equal("up", File.ReadAllText(Path.Combine(_remote, "up.txt")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(_remote, "updir", "y.txt")));

            // The entry of an upload completes while the pane shows another folder.
            Select(Local, "big.bin");
            Click(_form.LocalFileSystemControl1, "uploadButton");
            WaitFor(() => On(() => Field<Label>(LastQueueEntry(), "nameLabel").Text).StartsWith("big.bin"));
            // Moves the remote pane into "updir" while big.bin is still uploading.
            OpenRemote(Path.Combine(_remote, "updir"));
            WaitCompleted(LastQueueEntry());
            Assert.Equal(64 * 1024 * 1024, new FileInfo(Path.Combine(_remote, "big.bin")).Length);
            // The relay's output must hold the record for up.txt, giving its two bytes as both
            // size and transferred size.
            Assert.True(_session.RelayPrinted("\"file_name\":\"up.txt\",\"file_size\":\"2\",\"transferred_size\":\"2\",\"transfer_type\":\"UPLOAD\",\"transfer_status\":\"SUCCESS\""));
        }

        [Fact]
        public void ANameConflictAsksBeforeReplacing()
        {
            File.WriteAllText(Path.Combine(_remote, "same.txt"), "remote");
            File.WriteAllText(Path.Combine(_local, "same.txt"), "local");
            foreach (var side in new[] { _remote, _local })
            {
                Directory.CreateDirectory(Path.Combine(side, "many"));
                for (int i = 0; i < 5; i++)
                    File.WriteAllText(Path.Combine(side, "many", i + ".txt"), side == _remote ? "remote" : "local");
            }
            // Presses Replace by calling the dialog's click handler directly.
            Action<Form> replace = dialog => typeof(OverwriteDialog).GetMethod("Replace_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, EventArgs.Empty });
            OpenRemote(_remote);
            OpenLocal(_local);

            Select(Remote, "same.txt");
            // Closing the conflict dialog without a choice leaves the entry "Cancelled" and the
            // local file unchanged.
            var skip = Answer("OverwriteDialog", dialog => dialog.Close());
            Click(RemotePane, "downloadButton");
            Assert.True(skip.Wait(30000));
            WaitFor(() => On(() => Field<Label>(LastQueueEntry(), "statusLabel").Text) == "Cancelled");
            Assert.Equal("local", File.ReadAllText(Path.Combine(_local, "same.txt")));

            // One answer for all conflicts of a folder, asked once.
            var replaceAll = Answer("OverwriteDialog", dialog => { Field<CheckBox>(dialog, "cbDoThisForAllConflicts").Checked = true; replace(dialog); });
            Select(Remote, "many");
            Click(RemotePane, "downloadButton");
            Assert.True(replaceAll.Wait(30000));
            WaitCompleted(LastQueueEntry());
            // All five local files now hold the remote text.
            Assert.All(Directory.GetFiles(Path.Combine(_local, "many")), file => Assert.Equal("remote", File.ReadAllText(file)));

            var replaceFile = Answer("OverwriteDialog", replace);
            Select(Remote, "same.txt");
            Click(RemotePane, "downloadButton");
            Assert.True(replaceFile.Wait(30000));
            // The content is polled because the file changes on disk some time after the answer.
            WaitFor(() => File.ReadAllText(Path.Combine(_local, "same.txt")) == "remote");
            WaitCompleted(LastQueueEntry());

            File.WriteAllText(Path.Combine(_local, "sent.txt"), "new");
            File.WriteAllText(Path.Combine(_remote, "sent.txt"), "old");
            OpenLocal(_local);
            Select(Local, "sent.txt");
            // Uploading onto an existing host file asks too; Replace overwrites "old" with "new".
            var replaceOnHost = Answer("OverwriteDialog", replace);
            Click(_form.LocalFileSystemControl1, "uploadButton");
            Assert.True(replaceOnHost.Wait(30000));
            WaitFor(() => File.ReadAllText(Path.Combine(_remote, "sent.txt")) == "new");
        }

        /// <summary>
        /// "Skip" skips the files that are there already, and only those.
        /// </summary>
        [Fact]
        public void SkippingConflictsKeepsTheOtherFiles()
        {
            // Remote "mix" holds 0 to 4; locally only 1 and 3 exist, so skipping for all keeps
            // those two and downloads the rest.
            var mix = Path.Combine(_remote, "mix");
            Directory.CreateDirectory(mix);
            for (int i = 0; i < 5; i++)
                File.WriteAllText(Path.Combine(mix, i + ".txt"), "remote");
            Directory.CreateDirectory(Path.Combine(_local, "mix"));
            foreach (var i in new[] { 1, 3 })
                File.WriteAllText(Path.Combine(_local, "mix", i + ".txt"), "local");
            // The same names in two folders, some of them taken on the host: as one folder holding
            // both, answered one by one or once for all, and as a group of both and a taken file.
            var uploads = new[]
            {
                (new[] { "tree" }, new[] { "tree/a/x", "tree/b/y" }, false),
                (new[] { "tree2" }, new[] { "tree2/b/x", "tree2/b/y" }, true),
                (new[] { "g1", "g2", "top.txt" }, new[] { "g2/x", "g2/y", "top" }, true),
            };
            // Each first folder gets x, y, p, q and each second gets x, y, r, s, so x and y recur
            // in both. For "tree", only tree/a/x and tree/b/y exist on the host.
            foreach (var (first, second) in new[] { ("tree/a", "tree/b"), ("tree2/a", "tree2/b"), ("g1", "g2") })
            {
                foreach (var name in new[] { "x", "y", "p", "q" })
                    Write(_local, first, name, "new");
                foreach (var name in new[] { "x", "y", "r", "s" })
                    Write(_local, second, name, "new");
            }
            Write(_local, "", "top", "new");
            // Every path listed as taken is written on the host as "old" before the uploads.
            foreach (var taken in uploads.SelectMany(x => x.Item2))
                Write(_remote, Path.GetDirectoryName(taken), Path.GetFileName(taken), "old");
            Action<Form, bool> skip = (dialog, forAll) =>
            {
                Field<CheckBox>(dialog, "cbDoThisForAllConflicts").Checked = forAll;
                typeof(OverwriteDialog).GetMethod("Skip_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, new object[] { null, EventArgs.Empty });
            };
            OpenRemote(_remote);
            OpenLocal(_local);

            Select(Remote, "mix");
            // One answer with the for-all box checked covers both conflicts in "mix".
            var skipped = Answer("OverwriteDialog", dialog => skip(dialog, true));
            Click(RemotePane, "downloadButton");
            Assert.True(skipped.Wait(30000));
            WaitCompleted(LastQueueEntry());
            // Odd indexes 1 and 3 were skipped and stay "local"; 0, 2 and 4 came from the host.
            for (int i = 0; i < 5; i++)
                Assert.Equal(i % 2 == 1 ? "local" : "remote", File.ReadAllText(Path.Combine(_local, "mix", i + ".txt")));

            foreach (var (items, taken, forAll) in uploads)
            {
                Select(Local, items);
                Click(_form.LocalFileSystemControl1, "uploadButton");
                // Answers one dialog when forAll is set, or one per taken file otherwise; for
                // "tree" that is two.
                for (int i = 0; i < (forAll ? 1 : taken.Length); i++)
                    Assert.True(Answer("OverwriteDialog", dialog => skip(dialog, forAll)).Wait(30000));
                WaitCompleted(LastQueueEntry());
                var files = items.Select(x => Path.Combine(_local, x)).SelectMany(x => Directory.Exists(x) ? Directory.GetFiles(x, "*", SearchOption.AllDirectories) : new[] { x });
                // Each uploaded file is compared by its path relative to the local folder. For
                // example, "tree/a/x.txt" without ".txt" is in the taken list, so the host keeps
                // "old"; "tree/a/p.txt" is not, so it gets "new".
                foreach (var file in files.Select(x => x.Substring(_local.Length + 1)))
                    Assert.Equal(taken.Contains(file.Replace(".txt", "")) ? "old" : "new", File.ReadAllText(Path.Combine(_remote, file)));
            }
            // The skipped file is not left open by the window.
            var fds = Process.Start(new ProcessStartInfo("ls", "-l /proc/" + Process.GetCurrentProcess().Id + "/fd") { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.DoesNotContain(Path.Combine(_local, "top.txt"), fds.StandardOutput.ReadToEnd());
        }

        /// <summary>
        /// Creates the folder, which may be "" for the root itself, then writes name plus ".txt"
        /// into it.
        /// </summary>
        private static void Write(string root, string folder, string name, string text)
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            File.WriteAllText(Path.Combine(root, folder, name + ".txt"), text);
        }

        [Fact]
        public void NameChecksFollowTheRemoteSystem()
        {
            // Calls the view's own name check directly, on the UI thread, for each case below.
            var check = typeof(FSListView).GetMethod("ContainsInvalidCharacters", BindingFlags.NonPublic | BindingFlags.Instance);
            var remote = Remote;
            var local = Local;
            Func<FSListView, string, bool> invalid = (view, name) => On(() => (bool)check.Invoke(view, new object[] { name }));
            // RemoteOS lives on a shared settings instance, so its value is restored in finally
            // even when an assertion fails.
            var os = Settings.Instance.RemoteOS;
            try
            {
                Settings.Instance.RemoteOS = (int)SysType.Win;
                // With a Windows remote, "." and names with ":" or "|" are refused, while a
                // leading dot is allowed.
                Assert.True(invalid(remote, "."));
                Assert.True(invalid(remote, "a:b"));
                Assert.True(invalid(remote, "a|b"));
                Assert.False(invalid(remote, ".profile"));

                Settings.Instance.RemoteOS = (int)SysType.Mac;
                // With a Mac remote, a leading dot and ":" are refused but "*" passes. The local
                // view still refuses "*", so its check does not follow the remote setting for that
                // character.
                Assert.True(invalid(remote, ".profile"));
                Assert.True(invalid(remote, "a:b"));
                Assert.False(invalid(remote, "a*b"));
                Assert.True(invalid(local, "a*b"));
            }
            finally
            {
                Settings.Instance.RemoteOS = os;
            }
        }
    }
}
