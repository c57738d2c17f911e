/*
 * Provides the scripting settings panel. SetValues copies the shared Settings values into the
 * controls, and each control's change handler writes its value straight back to Settings and calls
 * Settings.Save, so there is no separate apply step. Two links start external processes and ignore
 * any failure. The third link, after a Yes/No confirmation, regenerates five default JavaScript
 * files, each built line by line in a StringBuilder and written under Settings.Path in its own
 * folder named after the file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace callisto
{
    /// <summary>
    /// The constructor does not read Settings, so the controls show their designer defaults until
    /// SetValues is called.
    /// </summary>
    public class ScriptingScreen : UserControl
    {
        private ToolTip tip;

        public ScriptingScreen()
        {
            InitializeComponent();

            // The tooltip is created here rather than in the designer container; it appears after
            // 500 ms, reappears after 500 ms when the pointer moves between controls, stays up for
            // 10 s, and ShowAlways lets it show even when the parent form is inactive.
            tip = new ToolTip();
            tip.AutoPopDelay = 10000;
            tip.InitialDelay = 500;
            tip.ReshowDelay = 500;
            tip.ShowAlways = true;
        }

        /// <summary>
        /// Maps script_level 1 to 4 onto combo indices 0 to 3, so level 3 selects Host; a level of
        /// 0 gives -1, which clears the selection, and any other level outside 1 to 4 makes the
        /// SelectedIndex setter throw. Setting SelectedIndex or Checked to a different value raises
        /// the change handlers, and for comboBox1, checkBox1 and checkBox3 those handlers write the
        /// same value back and call Settings.Save.
        /// </summary>
        public void SetValues()
        {
            comboBox1.SelectedIndex = Settings.script_level - 1;
            checkBox1.Checked = Settings.js_enabled;
            // Set without its handler, whose message boxes are for the operator's own changes.
            checkBox2.CheckedChanged -= checkBox2_CheckedChanged;
            checkBox2.Checked = Settings.js_infinite_enabled;
            checkBox2.CheckedChanged += checkBox2_CheckedChanged;
            checkBox3.Checked = Settings.js_inroom_enabled;
        }

        /// <summary>
        /// Opens a fixed web address through the shell's default handler; if the process cannot be
        /// started the exception is swallowed and the click does nothing.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://spidermonkeydotnet.codeplex.com/");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Settings.Path is joined to "Scripts" by plain concatenation, so it must end with a path
        /// separator; starting a folder path opens it in the shell, and failures such as a missing
        /// folder are ignored.
        /// </summary>
        private void linkLabel2_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(Settings.Path + "Scripts");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes through at once; the result of Save is ignored here, whereas checkBox2's handler
        /// uses it to decide whether to show its messages.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            Settings.js_enabled = checkBox1.Checked;
            Settings.Save();
        }

        /// <summary>
        /// Both messages depend on Save returning true. The wording follows the new state: checking
        /// shows the reload note with "have" and then the warning, unchecking shows only the reload
        /// note with "not have".
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            Settings.js_infinite_enabled = checkBox2.Checked;
            if (Settings.Save())
            {
                MessageBox.Show("Please reload any scripts you wish to " + (checkBox2.Checked ? "have" : "not have") + " infinite loops.", "Callisto Scripting", MessageBoxButtons.OK, MessageBoxIcon.Information);

                if (Settings.js_infinite_enabled)
                    MessageBox.Show("With infinite loops enabled it is possible to crash or lock up the chatroom with a badly written script", "Callisto Scripting - Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void checkBox3_CheckedChanged(object sender, EventArgs e)
        {
            Settings.js_inroom_enabled = checkBox3.Checked;
            Settings.Save();
        }

        /// <summary>
        /// Stores index plus one, the inverse of SetValues: Moderator at index 0 stores 1 and Local
        /// Host at index 3 stores 4.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            Settings.script_level = comboBox1.SelectedIndex + 1;
            Settings.Save();
        }

        private void linkLabel1_MouseEnter(object sender, EventArgs e)
        {
            tip.SetToolTip(linkLabel1, "");
        }

        /// <summary>
        /// Nothing is written unless the answer is Yes. Each Build method catches its own
        /// exceptions, so a failure on one file does not stop the others, and none of them reports
        /// it; blank.js is written but is not one of the scripts autorun.js loads.
        /// </summary>
        private void linkLabel3_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            DialogResult result = MessageBox.Show("This will create fresh copies of Callisto's default scripts, overwriting older copies you may have installed.  Are you sure you wish to continue?", "Callisto Script Builder", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if(result == DialogResult.Yes)
            {
                BuildBlankScript();
                BuildEvalScript();
                BuildAvatarScript();
                BuildLiveScript();
                BuildAutorunScript();
            }
        }

        /// <summary>
        /// The generated script lets users whose level is above zero run downloadavatar. The
        /// target's id is passed as the request code to getAvatar and comes back as the code
        /// argument of onHttpImageReceived, where parseInt turns it back into a user; if that user
        /// is gone by then, the check finds null and the image is dropped.
        /// </summary>
        private void BuildAvatarScript()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("print(\"avatar script loaded\");");
            builder.AppendLine();
            builder.AppendLine("function onCommand(userobj, command, target, args)");
            builder.AppendLine("{");
            builder.AppendLine("    if (userobj.level > 0)");
            // substr(0, 14) takes exactly the length of "downloadavatar", so any command beginning
            // with that word matches, and args is passed to getAvatar as it stands.
            builder.AppendLine("        if (command.substr(0, 14) == \"downloadavatar\")");
            builder.AppendLine("            if (target != null)");
            builder.AppendLine("                getAvatar(args, target.id);");
            builder.AppendLine("}");
            builder.AppendLine();
            builder.AppendLine("function onHelp(userobj)");
            builder.AppendLine("{");
            builder.AppendLine("    if (userobj.level > 0)");
            builder.AppendLine("        print(userobj, \"#downloadavatar <user_id> <url>\");");
            builder.AppendLine("}");
            builder.AppendLine();
            builder.AppendLine("function onHttpImageReceived(img, code)");
            builder.AppendLine("{");
            builder.AppendLine("    if (user(parseInt(code)) != null)");
            builder.AppendLine("        user(parseInt(code)).setAvatar(img);");
            builder.AppendLine("}");
            builder.AppendLine();

            try
            {
                // The folder takes the script's own name, so the file lands at
                // Scripts\avatar.js\avatar.js. If a plain file already has the folder's name,
                // CreateDirectory throws and the empty catch leaves the script unwritten;
                // WriteAllText replaces any existing copy, which is the overwrite the confirmation
                // warns of. The other Build methods use the same layout.
                if (!System.IO.Directory.Exists(Settings.Path + @"Scripts\avatar.js"))
                    System.IO.Directory.CreateDirectory(Settings.Path + @"Scripts\avatar.js");

                System.IO.File.WriteAllText(Settings.Path + @"Scripts\avatar.js\avatar.js", builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a template with every event hook as a stub. Most are empty; onJoinCheck,
        /// onAvatarReceived, onPersonalReceived, onVroomJoinCheck, onFlood and onPM return true,
        /// onTextBefore and onEmoteBefore return the text unchanged, onRejected returns null, and
        /// onHttpReceived prints the page.
        /// </summary>
        private void BuildBlankScript()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("function onLoad() { }");
            builder.AppendLine("function onUnload() { }");
            builder.AppendLine("function onTimer() { }");
            builder.AppendLine("function onJoinCheck(userobj) { return true; }");
            builder.AppendLine("function onRejected(userobj, type) { return null; }");
            builder.AppendLine("function onJoin(userobj) { }");
            builder.AppendLine("function onPart(userobj) { }");
            builder.AppendLine("function onTextReceived(userobj, text) { }");
            builder.AppendLine("function onTextBefore(userobj, text) { return text; }");
            builder.AppendLine("function onTextAfter(userobj, text) { }");
            builder.AppendLine("function onEmoteReceived(userobj, text) { }");
            builder.AppendLine("function onEmoteBefore(userobj, text) { return text; }");
            builder.AppendLine("function onEmoteAfter(userobj, text) { }");
            builder.AppendLine("function onCommand(userobj, command, target, args) { }");
            builder.AppendLine("function onAvatarReceived(userobj) { return true; }");
            builder.AppendLine("function onPersonalReceived(userobj, text) { return true; }");
            builder.AppendLine("function onHelp(userobj) { }");
            builder.AppendLine("function onVroomJoinCheck(userobj, vroom) { return true; }");
            builder.AppendLine("function onVroomJoin(userobj) { }");
            builder.AppendLine("function onVroomPart(userobj) { }");
            builder.AppendLine("function onFlood(userobj) { return true; }");
            builder.AppendLine("function onFileReceived(userobj, file, type) { }");
            builder.AppendLine("function onPM(userobj, target, pm) { return true; }");
            builder.AppendLine("function onLoginRequested(userobj) { }");
            builder.AppendLine("function onLinkJoin(room) { }");
            builder.AppendLine("function onLinkPart(room) { }");
            builder.AppendLine("function onLinkError(room, msg) { }");
            builder.AppendLine("function onLinkCommand(userobj, command, target, args) { }");
            builder.AppendLine("function onHttpReceived(page, code) { print(page); }");
            builder.AppendLine("function onHttpImageReceived(img, code) { }");
            builder.AppendLine();

            try
            {
                if (!System.IO.Directory.Exists(Settings.Path + @"Scripts\blank.js"))
                    System.IO.Directory.CreateDirectory(Settings.Path + @"Scripts\blank.js");

                System.IO.File.WriteAllText(Settings.Path + @"Scripts\blank.js\blank.js", builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The generated script loads the evaluation, avatar and live scripts by file name and then
        /// kills itself by name, so it stays loaded only long enough to start the other three.
        /// </summary>
        private void BuildAutorunScript()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("print(\"autorun\");");
            builder.AppendLine();
            builder.AppendLine("Script.load(\"javascript.js\");");
            builder.AppendLine("Script.load(\"avatar.js\");");
            builder.AppendLine("Script.load(\"live.js\");");
            builder.AppendLine("Script.kill(\"autorun.js\");");
            builder.AppendLine();

            try
            {
                if (!System.IO.Directory.Exists(Settings.Path + @"Scripts\autorun.js"))
                    System.IO.Directory.CreateDirectory(Settings.Path + @"Scripts\autorun.js");

                System.IO.File.WriteAllText(Settings.Path + @"Scripts\autorun.js\autorun.js", builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The generated script creates a separate script named "room" and installs four String
        /// helpers in it, so text typed by users who pass canScript is evaluated there instead of
        /// in this script's own scope.
        /// </summary>
        private void BuildEvalScript()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("print(\"javascript evaluation script loaded\");");
            builder.AppendLine();
            builder.AppendLine("Script.create(\"room\");");
            builder.AppendLine();
            // Three layers of escaping meet here: the C# text \\\\s writes \\s into the file,
            // which the outer JavaScript string literal turns into \s in the code run in "room";
            // likewise \\\" becomes \" in the file and a bare quote in the evaluated code.
            builder.AppendLine("Script.eval(\"room\", \"String.prototype.trim = function () { return this.replace(/^[\\\\s\\\\xA0]+/, \\\"\\\").replace(/[\\\\s\\\\xA0]+$/, \\\"\\\"); }\");");
            builder.AppendLine("Script.eval(\"room\", \"String.prototype.endsWith = function (str) { return this.match(str + \\\"$\\\") == str; }\");");
            builder.AppendLine("Script.eval(\"room\", \"String.prototype.startsWith = function (str) { return this.match(\\\"^\\\" + str) == str; }\");");
            builder.AppendLine("Script.eval(\"room\", \"String.prototype.repeat = function (n) { return new Array(n + 1).join(this); }\");");
            builder.AppendLine();
            builder.AppendLine("function onTextReceived(userobj, text)");
            builder.AppendLine("{");
            builder.AppendLine("    if (canScript(userobj))");
            builder.AppendLine("    {");
            // The prefix sets userobj inside "room" to the speaker. Assuming Script.eval returns
            // the value of the last statement that yields one, the null; in between means a text
            // that yields no value of its own gives null rather than the user object, so nothing
            // is printed.
            builder.AppendLine("        str = Script.eval(\"room\", \"userobj = user(\" + userobj.id + \"); null; \" + text);");
            builder.AppendLine();
            builder.AppendLine("        if (str != null)");
            builder.AppendLine("            print(str);");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine();

            try
            {
                if (!System.IO.Directory.Exists(Settings.Path + @"Scripts\javascript.js"))
                    System.IO.Directory.CreateDirectory(Settings.Path + @"Scripts\javascript.js");

                System.IO.File.WriteAllText(Settings.Path + @"Scripts\javascript.js\javascript.js", builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The generated script is a client for a remote script catalogue: #livescripts lists it,
        /// #downloadscript fetches a manifest, and getScript, addFile and onTimer track each
        /// pending download in the downloads array until its main file, includes and data files
        /// have all arrived, then load it.
        /// </summary>
        private void BuildLiveScript()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("String.prototype.startsWith = function (str)");
            builder.AppendLine("{");
            builder.AppendLine("    return this.match(\"^\" + str) == str;");
            builder.AppendLine("}");
            builder.AppendLine("");
            // removeAt copies every later item down one place and pops the last: for [a, b,
            // c].removeAt(0), b moves to 0 and c to 1, and the pop leaves [b, c].
            builder.AppendLine("Array.prototype.removeAt = function (index)");
            builder.AppendLine("{");
            builder.AppendLine("    for (i = index; i < this.length; i++)");
            builder.AppendLine("        if (i < (this.length - 1))");
            builder.AppendLine("            this[i] = this[i + 1];");
            builder.AppendLine("    ");
            builder.AppendLine("    this.pop();");
            builder.AppendLine("}");
            builder.AppendLine("");
            // removeItem keeps scanning after a match, so it removes only the last equal item, and
            // does nothing when there is none.
            builder.AppendLine("Array.prototype.removeItem = function (str)");
            builder.AppendLine("{");
            builder.AppendLine("    index = -1;");
            builder.AppendLine("");
            builder.AppendLine("    for (i = 0; i < this.length; i++)");
            builder.AppendLine("        if (this[i] == str)");
            builder.AppendLine("            index = i;");
            builder.AppendLine("");
            builder.AppendLine("    if (index > -1)");
            builder.AppendLine("    {");
            builder.AppendLine("        for (i = index; i < this.length; i++)");
            builder.AppendLine("            if (i < (this.length - 1))");
            builder.AppendLine("                this[i] = this[i + 1];");
            builder.AppendLine("");
            builder.AppendLine("        this.pop();");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            // Matches on each entry's name and returns the first match, or -1 when none matches.
            builder.AppendLine("Array.prototype.findDownloadIndex = function (str)");
            builder.AppendLine("{");
            builder.AppendLine("    for (i = 0; i < this.length; i++)");
            builder.AppendLine("        if (this[i].name == str)");
            builder.AppendLine("            return i;");
            builder.AppendLine("");
            builder.AppendLine("    return -1;");
            builder.AppendLine("}");
            builder.AppendLine("");
            builder.AppendLine("var downloads = new Array();");
            builder.AppendLine("");
            builder.AppendLine("function onCommand(userobj, command, target, args)");
            builder.AppendLine("{");
            builder.AppendLine("    if (canScript(userobj))");
            builder.AppendLine("    {");
            // The list request carries the asking user's id in its code so the reply goes to that
            // user only; substr(15) skips "downloadscript " (14 letters and a space) and sends the
            // rest as the init value.
            builder.AppendLine("        if (command == \"livescripts\")");
            builder.AppendLine("            getHttp(\"http://livescripts.example/ls/list.php?full=true\", \"script_list\" + userobj.id);");
            builder.AppendLine("");
            builder.AppendLine("        if (command.startsWith(\"downloadscript \"))");
            builder.AppendLine("            getHttp(\"http://livescripts.example/ls/download.php?init=\" + command.substr(15), \"init\");");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            builder.AppendLine("function onHelp(userobj)");
            builder.AppendLine("{");
            builder.AppendLine("    if (canScript(userobj))");
            builder.AppendLine("    {");
            builder.AppendLine("        print(userobj, \"#downloadscript <script.js>\");");
            builder.AppendLine("        print(userobj, \"#livescripts\");");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            builder.AppendLine("function onHttpReceived(page, code)");
            builder.AppendLine("{");
            // substr(11) drops the 11-character "script_list" prefix to recover the user id set in
            // onCommand, and the reply is split on CR LF into one entry per script.
            builder.AppendLine("    if (code.startsWith(\"script_list\"))");
            builder.AppendLine("        if (user(parseInt(code.substr(11))) != null)");
            builder.AppendLine("            listScripts(user(parseInt(code.substr(11))), page.split(\"\\r\\n\"));");
            builder.AppendLine("");
            // An init reply is either "ERROR " and a message, printed without its 6-character
            // prefix, or a manifest handed to getScript.
            builder.AppendLine("    if (code == \"init\")");
            builder.AppendLine("    {");
            builder.AppendLine("        if (page.startsWith(\"ERROR \"))");
            builder.AppendLine("        {");
            builder.AppendLine("            print(page.substr(6));");
            builder.AppendLine("            return;");
            builder.AppendLine("        }");
            builder.AppendLine("");
            builder.AppendLine("        getScript(page);");
            builder.AppendLine("    }");
            builder.AppendLine("");
            // File replies carry "file_" and then script, file and type joined by newlines;
            // substr(5) removes the prefix before addFile splits the rest.
            builder.AppendLine("    if (code.startsWith(\"file_\"))");
            builder.AppendLine("        addFile(page, code.substr(5));");
            builder.AppendLine("}");
            builder.AppendLine("");
            // Drops a pending download once its spawn is more than 15 seconds old: one spawned at
            // 100 survives a check at 115 and times out at 116. The break removes at most one per
            // call, so the loop never steps past the item that removeAt shifts into the freed
            // index.
            builder.AppendLine("function onTimer()");
            builder.AppendLine("{");
            builder.AppendLine("    time_now = Math.round(new Date().getTime() / 1000);");
            builder.AppendLine("");
            builder.AppendLine("    for (x = 0; x < downloads.length; x++)");
            builder.AppendLine("    {");
            builder.AppendLine("        if (downloads[x].spawn < (time_now - 15))");
            builder.AppendLine("        {");
            builder.AppendLine("            print(\"timed out trying to download \" + downloads[x].name);");
            builder.AppendLine("            downloads.removeAt(x);");
            builder.AppendLine("            break;");
            builder.AppendLine("        }");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            builder.AppendLine("function getScript(page)");
            builder.AppendLine("{");
            builder.AppendLine("    scriptobj =");
            builder.AppendLine("    {");
            builder.AppendLine("        name: \"\",");
            builder.AppendLine("        includes: [],");
            builder.AppendLine("        datafiles: [],");
            builder.AppendLine("        main: false,");
            builder.AppendLine("        spawn: Math.round(new Date().getTime() / 1000)");
            builder.AppendLine("    };");
            builder.AppendLine("");
            builder.AppendLine("    tmp = page.split(\"\\n\");");
            builder.AppendLine("");
            builder.AppendLine("    for (i = 0; i < tmp.length; i++)");
            builder.AppendLine("    {");
            builder.AppendLine("        switch (tmp[i].substr(0, 1))");
            builder.AppendLine("        {");
            builder.AppendLine("            case \"N\":");
            builder.AppendLine("                scriptobj.name = tmp[i].substr(1);");
            builder.AppendLine("                break;");
            builder.AppendLine("");
            builder.AppendLine("            case \"I\":");
            builder.AppendLine("                scriptobj.includes.push(tmp[i].substr(1));");
            builder.AppendLine("                break;");
            builder.AppendLine("");
            builder.AppendLine("            case \"D\":");
            builder.AppendLine("                scriptobj.datafiles.push(tmp[i].substr(1));");
            builder.AppendLine("                break;");
            builder.AppendLine("        }");
            builder.AppendLine("    }");
            builder.AppendLine("");
            builder.AppendLine("    Script.create(scriptobj.name);");
            builder.AppendLine("");
            builder.AppendLine("    getHttp(\"http://livescripts.example/ls/download.php?script=\" + scriptobj.name + \"&file=\" + scriptobj.name, \"file_\" + scriptobj.name + \"\\n\" + scriptobj.name + \"\\nmain\");");
            builder.AppendLine("");
            builder.AppendLine("    for (i = 0; i < scriptobj.includes.length; i++)");
            builder.AppendLine("        getHttp(\"http://livescripts.example/ls/download.php?script=\" + scriptobj.name + \"&file=\" + scriptobj.includes[i], \"file_\" + scriptobj.name + \"\\n\" + scriptobj.includes[i] + \"\\ninclude\");");
            builder.AppendLine("");
            builder.AppendLine("    for (i = 0; i < scriptobj.datafiles.length; i++)");
            builder.AppendLine("        getHttp(\"http://livescripts.example/ls/download.php?script=\" + scriptobj.name + \"&file=\" + scriptobj.datafiles[i], \"file_\" + scriptobj.name + \"\\n\" + scriptobj.datafiles[i] + \"\\ndata\");");
            builder.AppendLine("");
            builder.AppendLine("    downloads.push(scriptobj);");
            builder.AppendLine("}");
            builder.AppendLine("");
            // Empty replies are ignored, and so is a reply whose script is not in downloads, such
            // as one that has timed out. Includes and data files leave their pending lists by
            // name; the download finishes only when main has arrived and both lists are empty, in
            // whatever order the replies came, and only then is it removed and the script loaded.
            builder.AppendLine("function addFile(page, code)");
            builder.AppendLine("{");
            builder.AppendLine("    if (page.length > 0)");
            builder.AppendLine("    {");
            builder.AppendLine("        __script = code.split(\"\\n\")[0];");
            builder.AppendLine("        __file = code.split(\"\\n\")[1];");
            builder.AppendLine("        __type = code.split(\"\\n\")[2];");
            builder.AppendLine("        __index = downloads.findDownloadIndex(__script);");
            builder.AppendLine("");
            builder.AppendLine("        if (__index > -1)");
            builder.AppendLine("        {");
            builder.AppendLine("            switch (__type)");
            builder.AppendLine("            {");
            builder.AppendLine("                case \"main\":");
            builder.AppendLine("                    Script.save(__script, page);");
            builder.AppendLine("                    downloads[__index].main = true;");
            builder.AppendLine("                    break;");
            builder.AppendLine("");
            builder.AppendLine("                case \"include\":");
            builder.AppendLine("                    Script.save(__script, __file, page);");
            builder.AppendLine("                    downloads[__index].includes.removeItem(__file);");
            builder.AppendLine("                    break;");
            builder.AppendLine("");
            builder.AppendLine("                case \"data\":");
            builder.AppendLine("                    File.save(__file, __script, page);");
            builder.AppendLine("                    downloads[__index].datafiles.removeItem(__file);");
            builder.AppendLine("                    break;");
            builder.AppendLine("            }");
            builder.AppendLine("        }");
            builder.AppendLine("");
            builder.AppendLine("        if (__index > -1 && downloads[__index].main)");
            builder.AppendLine("        {");
            builder.AppendLine("            if (downloads[__index].includes.length == 0)");
            builder.AppendLine("            {");
            builder.AppendLine("                if (downloads[__index].datafiles.length == 0)");
            builder.AppendLine("                {");
            builder.AppendLine("                    downloads.removeAt(__index);");
            builder.AppendLine("                    Script.load(__script);");
            builder.AppendLine("                }");
            builder.AppendLine("            }");
            builder.AppendLine("        }");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            // Each entry is a newline-separated record: field 0 is printed as the name, 1 after
            // "by", 4 as the download count, 2 through scriptTypeToString and 3 after that.
            builder.AppendLine("function listScripts(userobj, lines)");
            builder.AppendLine("{");
            builder.AppendLine("    for (i = 0; i < lines.length; i++)");
            builder.AppendLine("    {");
            builder.AppendLine("        tmp = lines[i].split(\"\\n\");");
            builder.AppendLine("        print(userobj, \"\\x0303Script: \\x0306\" + tmp[0] + \" [\\x0303by \" + tmp[1] + \" - downloaded \" + tmp[4] + \" times\\x0306]\");");
            builder.AppendLine("        print(userobj, \"\\x0314--- \" + scriptTypeToString(tmp[2]) + \": \" + tmp[3]);");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            // parseInt maps 0, 1 and 2 to names; every other value, including text that parses to
            // NaN, falls to Other.
            builder.AppendLine("function scriptTypeToString(t)");
            builder.AppendLine("{");
            builder.AppendLine("    switch (parseInt(t))");
            builder.AppendLine("    {");
            builder.AppendLine("        case 0:");
            builder.AppendLine("            return \"Game\";");
            builder.AppendLine("");
            builder.AppendLine("        case 1:");
            builder.AppendLine("            return \"Text Effect\";");
            builder.AppendLine("");
            builder.AppendLine("        case 2:");
            builder.AppendLine("            return \"Admin\";");
            builder.AppendLine("");
            builder.AppendLine("        default:");
            builder.AppendLine("            return \"Other\";");
            builder.AppendLine("    }");
            builder.AppendLine("}");
            builder.AppendLine("");
            builder.AppendLine("print(\"live script database\");");
            builder.AppendLine("");

            try
            {
                if (!System.IO.Directory.Exists(Settings.Path + @"Scripts\live.js"))
                    System.IO.Directory.CreateDirectory(Settings.Path + @"Scripts\live.js");

                System.IO.File.WriteAllText(Settings.Path + @"Scripts\live.js\live.js", builder.ToString());
            }
            catch
            {
            }
        }

        private IContainer components = null;

        /// <summary>
        /// Disposes the designer container only on an explicit Dispose, not from a finalizer, then
        /// lets the base class release the control and its children.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and wires each handler. The order of the combo items fixes the
        /// mapping to script_level, Moderator 1, Admin 2, Host 3 and Local Host 4, and DropDownList
        /// limits the choice to those four; the picture's image is read from the control's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ScriptingScreen));
            this.pictureBox1 = new PictureBox();
            this.linkLabel1 = new LinkLabel();
            this.checkBox1 = new CheckBox();
            this.linkLabel2 = new LinkLabel();
            this.checkBox2 = new CheckBox();
            this.checkBox3 = new CheckBox();
            this.label1 = new Label();
            this.comboBox1 = new ComboBox();
            this.linkLabel3 = new LinkLabel();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new Point(134, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(132, 61);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new Point(357, 287);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new Size(42, 13);
            this.linkLabel1.TabIndex = 2;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "smnet";
            this.linkLabel1.TextAlign = ContentAlignment.TopCenter;
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            this.linkLabel1.MouseEnter += new EventHandler(this.linkLabel1_MouseEnter);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new Point(117, 97);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new Size(167, 17);
            this.checkBox1.TabIndex = 3;
            this.checkBox1.Text = "Enable Javascript Engine";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new EventHandler(this.checkBox1_CheckedChanged);
            // 
            // linkLabel2
            // 
            this.linkLabel2.AutoSize = true;
            this.linkLabel2.Location = new Point(22, 287);
            this.linkLabel2.Name = "linkLabel2";
            this.linkLabel2.Size = new Size(113, 13);
            this.linkLabel2.TabIndex = 11;
            this.linkLabel2.TabStop = true;
            this.linkLabel2.Text = "Open Script Folder";
            this.linkLabel2.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new Point(117, 120);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new Size(145, 17);
            this.checkBox2.TabIndex = 12;
            this.checkBox2.Text = "Enable Infinite Loops";
            this.checkBox2.UseVisualStyleBackColor = true;
            this.checkBox2.CheckedChanged += new EventHandler(this.checkBox2_CheckedChanged);
            // 
            // checkBox3
            // 
            this.checkBox3.AutoSize = true;
            this.checkBox3.Location = new Point(117, 143);
            this.checkBox3.Name = "checkBox3";
            this.checkBox3.Size = new Size(169, 17);
            this.checkBox3.TabIndex = 13;
            this.checkBox3.Text = "Enable In-room Scripting";
            this.checkBox3.UseVisualStyleBackColor = true;
            this.checkBox3.CheckedChanged += new EventHandler(this.checkBox3_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(114, 177);
            this.label1.Name = "label1";
            this.label1.Size = new Size(96, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = "Scripting Level:";
            // 
            // comboBox1
            // 
            this.comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Moderator",
            "Admin",
            "Host",
            "Local Host"});
            this.comboBox1.Location = new Point(117, 193);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new Size(167, 21);
            this.comboBox1.TabIndex = 15;
            this.comboBox1.SelectedIndexChanged += new EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // linkLabel3
            // 
            this.linkLabel3.AutoSize = true;
            this.linkLabel3.Location = new Point(114, 228);
            this.linkLabel3.Name = "linkLabel3";
            this.linkLabel3.Size = new Size(123, 13);
            this.linkLabel3.TabIndex = 16;
            this.linkLabel3.TabStop = true;
            this.linkLabel3.Text = "Build Default Scripts";
            this.linkLabel3.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel3_LinkClicked);
            // 
            // ScriptingScreen
            // 
            this.AutoScaleDimensions = new SizeF(7F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BorderStyle = BorderStyle.FixedSingle;
            this.Controls.Add(this.linkLabel3);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.checkBox3);
            this.Controls.Add(this.checkBox2);
            this.Controls.Add(this.linkLabel2);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.pictureBox1);
            this.Font = new Font("Verdana", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Name = "ScriptingScreen";
            this.Size = new Size(495, 428);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Controls created in InitializeComponent and added to Controls, so they are disposed with
        /// this control.
        /// </summary>
        private PictureBox pictureBox1;
        private LinkLabel linkLabel1;
        private CheckBox checkBox1;
        private LinkLabel linkLabel2;
        private CheckBox checkBox2;
        private CheckBox checkBox3;
        private Label label1;
        private ComboBox comboBox1;
        private LinkLabel linkLabel3;
    }
}
