/*
 * Writes log entries both to Log Analytics and to a local text file, with the four level methods
 * all passing into WriteToFile. Each message is split into a leading GUID, a method word and the
 * remaining details, which are posted as JSON without awaiting the result. The file is then
 * appended under a write lock, after the file is renamed to a single .old backup once it exceeds
 * MaxFileSize. Failures while parsing, rolling over or writing are caught and not rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

public class LogWriter
{

    public string FileName { get; set; }
    public string FilePath { get; set; }
    public bool Verbose { get; set; }

    public int MaxFileSize = 20000000;//20MB


    private ReaderWriterLockSlim _lockSlim = new ReaderWriterLockSlim();


    public LogWriter()
    {
        Verbose = false;
        FileName = Assembly.GetEntryAssembly().ManifestModule.Name;
        // Drops the last four characters of the module name and appends the upper-cased machine
        // name, so "Scaler.exe" on host "node1" becomes "Scaler_NODE1.log".
        FileName = FileName.Substring(0,FileName.Length -4) + "_" + Environment.MachineName.ToUpper() + ".log";
        // Falls back to the temp folder if the current directory cannot be read.
        try { FilePath = Environment.CurrentDirectory; } catch {
            FilePath = Path.GetTempPath();
        }
    }

    public LogWriter(string _FileName)
    {
        Verbose = false;
        FileName = _FileName;
        try { FilePath = Environment.CurrentDirectory; } catch {
            FilePath = Path.GetTempPath();
        }
    }
		
    public void Info(string Message)
    {
        WriteToFile(Message, "Information");
    }

    public void Warning(string Message)
    {
        WriteToFile(Message, "Warning");
    }

    public void Error(string Message)
    {
        WriteToFile(Message, "Error");
    }

    public void Debug(string Message)
    {
        WriteToFile(Message, "Debug");
    }

    private void WriteToFile(string Message, string Category)
    {
        //Parse Message to extract the ScaleActivity instanceId
        string Site = System.Configuration.ConfigurationManager.AppSettings["WEBSITE_HOSTNAME"];
        // These defaults are what gets posted when the message does not start with a GUID and a
        // method word.
        string Details = "";
        Guid Guid = Guid.Empty;
        string Function = "";
        try
        {
            Guid = Guid.Parse(Message.Split(' ')[0]);
            Function = Message.Split(' ')[1];
            Details = Message.Substring(40 + Function.Length, Message.Length - 40 - Function.Length);
        }
        catch (Exception Ex)
        {
            Console.WriteLine(Ex);
        }

        //Write to LogAnalytics
        dynamic LogData = new System.Dynamic.ExpandoObject();
        LogData.DateTimeUtc = DateTime.UtcNow;
        LogData.Type = "Log";
        LogData.Site = Site;
        LogData.Category = Category;
        LogData.Guid = Guid;
        LogData.Method = Function;
        LogData.Message = Details;
        LogData.ThreadId = Thread.CurrentThread.ManagedThreadId;
        Shared.LogAnalytics.PostDataAsync(Newtonsoft.Json.JsonConvert.SerializeObject(LogData), "DateTimeUtc"); // fire and forget data posting

        //Continue writing to the log file
        Message = "(" + Thread.CurrentThread.ManagedThreadId + ") " + Message;
        // Serializes rollover and append across threads sharing this instance; the finally block
        // releases the lock even when a step fails.
        _lockSlim.EnterWriteLock();
        //Roll over logfile, if it's too big
        try
        {
            FileInfo Info = new FileInfo(FilePath + "\\" + FileName);
            // A missing file makes Length throw, which the empty catch absorbs, and the
            // StreamWriter below then creates the file.
            if (Info.Length > MaxFileSize)
            {
                // The old backup is removed first because File.Move fails when the destination
                // already exists.
                if (File.Exists(FilePath + "\\" + FileName + ".old"))
                    File.Delete(FilePath + "\\" + FileName + ".old");
                File.Move(FilePath + "\\" + FileName, FilePath + "\\" + FileName + ".old");
            }
        }
        catch
        {
        }

        //Write to file
        try
        {
            using (StreamWriter Writer = new StreamWriter(FilePath + "\\" + FileName, true))
            {
                string FootNoteText = DateTime.Now.ToString("yyyy.MM.dd-HH:mm:ss:fff").PadRight(24);
                FootNoteText += Category.PadRight(13);
                FootNoteText += Message;
                string LineStart = "";
                foreach (string Line in FootNoteText.Split('\n'))
                {
                    Writer.WriteLine(LineStart + Line);
                    // Continuation lines are indented 37 spaces, the 24 timestamp columns plus 13
                    // category columns, so they line up under the message text.
                    LineStart = "".PadRight(37);
                }

                if (Verbose)
                {
                    // Padding of 47 leaves 46 spaces after each newline: 37 columns plus the 9
                    // characters of the "Verbose: " prefix.
                    FootNoteText = FootNoteText.Replace("\n", "\n".PadRight(47));
                    Console.WriteLine("Verbose: " + FootNoteText);
                }
            }
        }
        catch (Exception)
        {

        }
        finally
        {
            _lockSlim.ExitWriteLock();
        }
    }



}
