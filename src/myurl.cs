/*
 * Starts browser processes: load calls OpenURL nine times, and each call launches two browsers by
 * program name plus the program from the registry's open command for HTML files.
 */
using System;

using System.Diagnostics;
using Microsoft.Win32;
public class myurl
{
    private void OpenURL(string url)
    {
        string key = @"htmlfile\shell\open\command";
        RegistryKey subkey = Registry.ClassesRoot.OpenSubKey(key, false);
        // Takes the text between the first two double quotes of that command, i.e. the quoted
        // program path; a missing key or unquoted value throws.
        string appToOpen = ((string)subkey.GetValue(null, null)).Split('"')[1];
        
        Process ps = new Process();
        Process.Start("iexplore", "http://www.google.co.in");
        Process.Start("chrome", "http://www.google.co.in");
        ps.StartInfo.FileName = appToOpen;
        ps.StartInfo.Arguments = url;
        ps.Start();     
    }
    public void load()
    {
        int i = 1;
        for (i = 1; i < 10; i++)
        {
            OpenURL("http://www.google.co.in");
        }
        // The loop leaves i at 10.
        GlobalData.DisplayDataReading("count = > " + i);
    }
}
