// Stand-in drive (stubs/DriveSimulator): one serial port of the stand-in drive, a pseudo-terminal made by socat whose host end is linked in the working folder.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DriveSimulator
{
    /// <summary>
    /// Runs "socat -d -d pty,raw,echo=0,link=&lt;path&gt; STDIO": the host opens the pty through
    /// the link (e.g. ./COM7), and the drive's end is socat's standard input and output. So socat
    /// ends, and removes the link, as soon as this program ends, even if it is killed. Baud rate
    /// and framing do not matter on a pty.
    /// </summary>
    public class PtyPort : IDisposable
    {
        #region Properties

        /// <summary>
        /// Path of the link the host opens.
        /// </summary>
        public string LinkPath { get; private set; }

        #endregion

        #region Fields

        private readonly DriveInterpreter _interpreter;
        private Process _socat;

        #endregion

        #region Constructors

        public PtyPort(DriveInterpreter interpreter, string linkPath)
        {
            _interpreter = interpreter;
            LinkPath = linkPath;
        }

        #endregion

        #region Functions

        /// <summary>
        /// Starts socat and waits until the link exists.
        /// </summary>
        public void Open()
        {
            if (File.Exists(LinkPath) || new FileInfo(LinkPath).LinkTarget != null)
            {
                File.Delete(LinkPath);
            }
            var start = new ProcessStartInfo("socat")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add("-d");
            start.ArgumentList.Add("-d");
            // Stop 0.1 s (not 0.5 s) after this program closes its end.
            start.ArgumentList.Add("-t");
            start.ArgumentList.Add("0.1");
            start.ArgumentList.Add("pty,raw,echo=0,link=" + LinkPath);
            start.ArgumentList.Add("STDIO");
            _socat = Process.Start(start);
            // socat's log lines are not needed; read them so that it never blocks on them.
            _socat.ErrorDataReceived += (sender, args) => { };
            _socat.BeginErrorReadLine();
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (new FileInfo(LinkPath).LinkTarget == null)
            {
                if (_socat.HasExited || DateTime.UtcNow > deadline)
                {
                    throw new IOException("socat did not create " + LinkPath);
                }
                Thread.Sleep(20);
            }
            new Thread(Run) { IsBackground = true, Name = "Serial " + Path.GetFileName(LinkPath) }.Start();
        }

        /// <summary>
        /// Closes the drive's end: socat stops and removes the link. Dispose waits for that.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_socat != null)
                {
                    _socat.StandardInput.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            Close();
            if (_socat != null)
            {
                try
                {
                    if (!_socat.WaitForExit(2000))
                    {
                        _socat.Kill();
                    }
                }
                catch (Exception)
                {
                }
            }
            try
            {
                if (new FileInfo(LinkPath).LinkTarget != null)
                {
                    File.Delete(LinkPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Run()
        {
            var stream = new CommandStream(_interpreter);
            var input = _socat.StandardOutput.BaseStream;
            var output = _socat.StandardInput.BaseStream;
            var buffer = new byte[4096];
            try
            {
                while (true)
                {
                    var count = input.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        return;
                    }
                    var reply = stream.Feed(buffer, count);
                    if (reply.Length > 0)
                    {
                        output.Write(reply, 0, reply.Length);
                        output.Flush();
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion
    }
}
