/*
 * Pings one configured address on a repeating timer and logs each reply. `load` starts a timer
 * whose interval comes from "SyncInterval". It then runs the background worker once, so the first
 * ping does not wait a full interval. Each tick starts the worker again only when it is idle, so
 * pings never overlap. Each run of `Ipping` sends one echo request, shows the status and writes a
 * log line tagged with the running sequence number `i`.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Windows.Forms;

public class PingExample
{
    BackgroundWorker bwWork = new BackgroundWorker();
    System.Timers.Timer timer1 = new System.Timers.Timer();

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        Ipping();
    }

    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // A tick is skipped rather than queued while a ping is still in progress, because calling
        // `RunWorkerAsync` on a busy `BackgroundWorker` throws `InvalidOperationException`.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    public void load()
    {
        // The value is used as milliseconds by `System.Timers.Timer`.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    /// <summary>
    /// Sequence number written as icmp_seq. It starts at 1 and is incremented only after a send
    /// that did not throw, so a failed attempt and the next one share the same number.
    /// </summary>
    int i = 1;

    #region other methods

    private void Ipping()
    {
        DataLog dl = new DataLog { strPrefix = "IpPingStatus" };

        try
        {
            Ping ping = new Ping();
            // Waits at most 1000 ms. A timeout normally comes back as a reply with a non-Success
            // status rather than as an exception.
            PingReply pe = ping.Send(Util.getApp("IPAddress"), 1000);

            if (pe != null)
            {
                GlobalData.DisplayData("Status: " + pe.Status +
                    " IP: " + Util.getApp("IPAddress"));

                // Only a successful reply has its TTL appended. Other statuses log the same byte
                // count, address, sequence and time fields without it.
                if (pe.Status == IPStatus.Success)
                    dl.GeneralLog(String.Format("{0} bytes from {1}:",
                   pe.Buffer.Length, pe.Address) +
   String.Format(" icmp_seq= {0} status= {1} time={2}ms", i, pe.Status, pe.RoundtripTime) +
            "  TTL=" + pe.Options.Ttl);
                else
                    dl.GeneralLog(String.Format("{0} bytes from {1}:",
    pe.Buffer.Length, pe.Address) +
    String.Format(" icmp_seq= {0} status= {1}  time= {2}ms", i, pe.Status, pe.RoundtripTime));
            }
            i++;
        }
        catch (Exception exx)
        {
            // On error the message is shown and the ping is repeated to log the reply; if the
            // repeat also throws, its message is logged instead.
            GlobalData.DisplayData("Error: You have Some TimeOut issue: " + exx.Message);
            try
            {
                Ping ping = new Ping();
                PingReply pe = ping.Send(Util.getApp("IPAddress"), 1000);

                dl.GeneralLog(String.Format("EX {0} bytes from {1}:",
pe.Buffer.Length, pe.Address) +
    String.Format(" icmp_seq= {0} status= {1}  time= {2}ms", i, pe.Status, pe.RoundtripTime));
            }
            catch (Exception exRetry)
            {
                dl.GeneralLog(String.Format("EX icmp_seq= {0} error= {1}", i, exRetry.Message));
            }
        }
    }

    #endregion
}
