/*
 * Parses one fixed-width result string held in Data and stores each reading right away. Machine
 * defaults to "iLab". Insert takes the lab number from characters 2 to 19 and reads results from
 * character 25 on, in slots 22 characters apart.
 */
using System;
using System.Text;

public class iLab
{
    public string Data
    {
        get
        {
            return _Data;
        }
        set
        {
            _Data = value;
        }
    }
    public string Machine
    {
        get
        {
            return _machine;
        }
        set
        {
            _machine = value;
        }
    }
    string _Data = "";
    string _machine = "iLab";


    public void Insert()
    {
        string lbnumber = "";
        // Data of 2 to 24 characters makes the Substring calls throw, and nothing here catches it.
        if (Data.Length < 2)
            return;

        lbnumber = Data.Substring(2, 18).Trim();

        string PC = Data.Substring(25, Data.Length - 25);
        // Each slot uses 21 characters: the parameter at 1–3 and the value at 6–13, divided by
        // 1000. If GetFloat reads "00012500" as 12500, the reading is 12.5.
        for (int i = 0; i < PC.Length; i += 22)
        {

            string data = PC.Substring(i, 21);
            // A new collector is made and inserted for every reading.
            Mac_Observation objObs = new Mac_Observation();
            objObs.LabNo = lbnumber;
            objObs.Param = data.Substring(1, 3);
            objObs.Machine = Machine;
            float aflt = Util.GetFloat(data.Substring(6, 8));
            aflt = aflt / 1000;
            objObs.Reading = Util.GetString(aflt);
            objObs.Insert();


        }
    }
}
