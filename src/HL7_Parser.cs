/*
 * Holds an HL7 message as carriage-return separated segments and reads or replaces fields by
 * segment name and pipe-separated position. The constructor removes line feeds and null characters
 * and keeps only segments longer than four characters, each ending in a carriage return. Field 0
 * is the segment name itself, so in PID|1|123 field 2 is 123. Segments are matched by prefix, so a
 * name also matches longer names that start with it.
 */
using System;

public class HL7_Parser
{
    private string _HL7_Message;
    public string HL7_Message
    {
        get
        {
            return _HL7_Message;
        }
        set
        {
            _HL7_Message = value;
        }
    }

    public HL7_Parser(string _msg)
    {
        _msg = _msg.Replace("\n", "").Replace("\0", "");
        string[] m = _msg.Split('\r');
        _msg = "";
        for (int i = 0; i < m.Length; i++)
        {
            // Drops empty pieces and short fragments; even a bare MSH|, at four characters, is
            // dropped.
            if (m[i].Length > 4)
                _msg += m[i] + "\r";
        }
        HL7_Message = _msg;
    }

    /// <summary>
    /// Rebuilds the message with field _index of every matching segment set to _value; an index
    /// past a segment's last field leaves that segment as it was.
    /// </summary>
    public void setMessageSegment(string _Segment, int _index, string _value)
    {
        string[] MsgSeg = HL7_Message.Split('\r');
        HL7_Message = "";
        for (int i = 0; i < MsgSeg.Length; i++)
        {
            if (MsgSeg[i].StartsWith(_Segment))
            {
                string[] fld = MsgSeg[i].Split('|');
                MsgSeg[i] = "";
                for (int j = 0; j < fld.Length; j++)
                {
                    if (j == _index)
                        fld[j] = _value;
                    if (j == 0)
                        MsgSeg[i] = fld[j];
                    else
                        MsgSeg[i] += "|" + fld[j];
                }
            }
            HL7_Message += MsgSeg[i] + "\r";
        }
    }

    /// <summary>
    /// Returns the field from the first matching segment that has that many fields, or an empty
    /// string when none does.
    /// </summary>
    public string getMessageSegment(string _Segment, int _index)
    {
        string[] MsgSeg = HL7_Message.Split('\r');
        for (int i = 0; i < MsgSeg.Length; i++)
        {
            if (MsgSeg[i].StartsWith(_Segment))
            {
                string[] fld = MsgSeg[i].Split('|');
                for (int j = 0; j < fld.Length; j++)
                {
                    if (j == _index)
                        return fld[j];
                }
            }
        }
        return "";
    }
    /// <summary>
    /// Uses the same lookup as getMessageSegment, applied to the trimmed remainder of the message.
    /// </summary>
    public string getMessageSegment1(string _Segment, int _index)
    {
        // Looks past the first 74 characters of the message, which itself is left whole; a message
        // no longer than that has nothing past them.
        string message = HL7_Message.Length > 74 ? HL7_Message.Substring(74).Trim() : "";

        string[] MsgSeg = message.Split('\r');
        for (int i = 0; i < MsgSeg.Length; i++)
        {
            if (MsgSeg[i].StartsWith(_Segment))
            {
                string[] fld = MsgSeg[i].Split('|');
                for (int j = 0; j < fld.Length; j++)
                {
                    if (j == _index)
                        return fld[j];
                }
            }
        }
        return "";
    }

}
