/*
 * Runs a watchdog loop that keeps Recuperation_SSI_2.exe, from the current directory, running
 * during trading hours in Eastern time and asks it to close once the weekend begins. Each pass,
 * about once a second, looks for a matching process and works out the trading window. It then
 * either requests a close or launches the executable, appending a timestamped line to a log file
 * on C: and echoing it to the console. Two flags shared across passes limit the weekend actions:
 * modeMonday allows one close request per weekend, and modeAftFriday marks the first launch after
 * it.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.IO;

namespace CheckRecupSSI
{
    class Program
    {
        static void Main(string[] args)
        {
            bool estAllume = true;
            string tpStr = "";
            int pauseBoucle = 1000;
            int pauseApresAction = 1000;
            // This is a Windows time zone ID. Converting from UTC follows its daylight saving
            // rules, so the 17:00 cut-offs stay at local Eastern time all year.
            TimeZoneInfo myZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            DateTime monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
            bool modeTrading = true;
            // Both flags start true. A watchdog started out of hours therefore closes a running
            // copy, and one started in hours logs its first launch as the first open after the
            // weekend.
            bool modeMonday = true;
            bool modeAftFriday = true;
            string chemin = Directory.GetCurrentDirectory();
            
            string cheminApplication = chemin + @"\Recuperation_SSI_2.exe";
            // Trimming before appending avoids a doubled separator when the directory already ends
            // with one, as a drive root like C:\ does.
            string cheminDossier = chemin.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            while (estAllume)
            {
                //get le recupssi
                Process[] listePr = Process.GetProcessesByName("Recuperation_SSI_2");
                // Only copies whose executable sits under the watchdog's own directory count, so
                // other installs with the same process name, in sibling folders too, are ignored.
                // A copy that this one cannot inspect, or that exits during the scan, is skipped.
                var process = listePr.FirstOrDefault(p =>
                {
                    try
                    {
                        return p.MainModule.FileName.StartsWith(cheminDossier);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
                var laRecupAllume = (process != null);
                //vérifie si c est le weekend

                monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                // Re-arms the single weekend close each Monday.
                if (monHeure.DayOfWeek == DayOfWeek.Monday)
                    modeMonday = true;
                // Arms the first-open log entry for the next launch, which is Sunday 17:00 at the
                // earliest.
                if (monHeure.DayOfWeek == DayOfWeek.Saturday)
                    modeAftFriday = true;
                // modeTrading is true in trading hours, when the program should run: Monday to
                // Thursday, Friday before 17:00 and Sunday from 17:00. For example, Friday 16:59
                // gives true and Friday 17:00 gives false.
                modeTrading = (monHeure.DayOfWeek != DayOfWeek.Friday) && (monHeure.DayOfWeek != DayOfWeek.Saturday) && (monHeure.DayOfWeek != DayOfWeek.Sunday);

                modeTrading = modeTrading || (monHeure.DayOfWeek == DayOfWeek.Friday && monHeure.Hour < 17);
                modeTrading = modeTrading || (monHeure.DayOfWeek == DayOfWeek.Sunday && monHeure.Hour >= 17);
                


                if (laRecupAllume)
                {
                    //close si c est le weekend
                    monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                    // modeMonday is cleared before asking, so only one close request is made per
                    // weekend. A copy still running afterwards, or one started by hand, is left
                    // alone until Monday. CloseMainWindow only asks the window to close, and Close
                    // releases this watchdog's handle to the process without ending it.
                    if (!modeTrading && modeMonday)
                    {
                        modeMonday = false;
                        process.CloseMainWindow();
                        process.Close();
                        monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                        tpStr = monHeure.ToString("dd/MM/yyyy à HH:mm:ss.f");
                        StreamWriter sw = new StreamWriter(@"C:\LogCheckRecupSSI_2.txt", true);
                        tpStr = "Recuperation_SSI close for weekend; " + tpStr;
                        sw.WriteLine(tpStr);
                        Console.WriteLine(tpStr);
                        sw.Close();
                        sw.Dispose();
                        // With this extra pause, the next scan comes at least two seconds after an
                        // action.
                        Thread.Sleep(pauseApresAction);
                    }
                }
                else //si elle est eteinte, l'ouvrir
                {
                    if (modeTrading)
                    {
                        // For example, a copy is closed Friday at 17:00 and the flag is set on
                        // Saturday. On Sunday at 17:00 no copy is found, so it is launched here
                        // and logged as the first open, and the flag stays off until the next
                        // Saturday.
                        if (modeAftFriday)
                        {
                            modeAftFriday = false;

                            monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                            tpStr = monHeure.ToString("dd/MM/yyyy à HH:mm:ss.f");
                            Process.Start(cheminApplication);
                            StreamWriter sw = new StreamWriter(@"C:\LogCheckRecupSSI_2.txt", true);
                            tpStr = "Recuperation_SSI first open after weekend; " + tpStr;
                            sw.WriteLine(tpStr);
                            Console.WriteLine(tpStr);
                            sw.Close();
                            sw.Dispose();
                            Thread.Sleep(pauseApresAction);
                        }
                        else
                        {
                            // Any other launch in trading hours, such as after the program stopped
                            // midweek, writes an OFF line and then an ON line stamped just before
                            // the start call.
                            monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                            tpStr = monHeure.ToString("dd/MM/yyyy à HH:mm:ss.f");
                            
                            StreamWriter sw = new StreamWriter("C:\\LogCheckRecupSSI_2.txt", true);
                            tpStr = "Recup OFF " + tpStr;
                            sw.WriteLine(tpStr);
                            Console.WriteLine(tpStr);
                            sw.Close();
                            sw.Dispose();

                            monHeure = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, myZone);
                            tpStr = monHeure.ToString("dd/MM/yyyy à HH:mm:ss.f");
                            Process.Start(cheminApplication);
                            sw = new StreamWriter(@"C:\LogCheckRecupSSI_2.txt", true);
                            tpStr = "Recup ON " + tpStr;
                            sw.WriteLine(tpStr);
                            Console.WriteLine(tpStr);
                            sw.Close();
                            sw.Dispose();
                            Thread.Sleep(pauseApresAction);
                        }

                    }

                }





                // This is the polling interval between passes. The loop never ends, since
                // estAllume is never set to false.
                Thread.Sleep(pauseBoucle);
            }
        }
    }
}
