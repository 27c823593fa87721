/*
 * Records mono 16-bit 16 kHz audio through winmm MCI string commands under one fixed alias. Stop
 * saves the audio to a temporary WAV, returns its bytes and deletes the file. Cancel and Dispose
 * close an open session without saving.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaTec;

internal sealed class VoiceRecorder:IDisposable
{
    /// <summary>
    /// 32000 is 16000 samples per second × 2 bytes × 1 channel, matching the set commands in Start.
    /// </summary>
    const string Alias="bjbvoice";internal const int BytesPerSecond=32000;bool _open;
    [DllImport("winmm.dll",CharSet=CharSet.Unicode)]
    static extern int mciSendString(string command,StringBuilder? returnString,int returnLength,nint callback);
    [DllImport("winmm.dll")]static extern int waveInGetNumDevs();
    public bool Recording=>_open;public static bool HasMicrophone{
        get{try{return waveInGetNumDevs()>0;}catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException){return false;}}}
    public bool Start()
    {
        Close();
        if(Send("open new type waveaudio alias "+Alias)!=0)return false;
        _open=true;
        Send("set bjbvoice bitspersample 16");Send("set bjbvoice samplespersec 16000");
        Send("set bjbvoice channels 1");Send($"set {Alias} bytespersec {BytesPerSecond}");
        Send("set bjbvoice alignment 2");
        // _open is already true here, so Close releases the device when recording cannot start.
        if(Send("record bjbvoice")!=0){Close();return false;}
        return true;
    }
    public byte[]? Stop()
    {
        if(!_open)return null;Send("stop bjbvoice");
        string path=Path.Combine(Path.GetTempPath(),"bjb_voice_"+Guid.NewGuid().ToString("N")+".wav");
        bool saved=Send($"save {Alias} \"{path}\"")==0;Close();
        // Returns null when the save failed or the file can't be read, and the finally deletes the
        // temp file either way.
        try{return saved&&File.Exists(path)?File.ReadAllBytes(path):null;}
        catch(Exception ex) when(ex is IOException or System.UnauthorizedAccessException){return null;}
        finally{try{File.Delete(path);}catch(Exception ex) when(ex is IOException or System.UnauthorizedAccessException){}}
    }
    public void Cancel(){if(_open){Send("stop bjbvoice");Close();}}
    internal static double Seconds(byte[] wav){
        if(wav.Length<44)return 0;
        // Uses the byte rate at offset 28 of a RIFF header, or else the recorder's own rate, and
        // excludes a 44-byte header. For example, 64044 bytes at 32000 per second gives 2.0
        // seconds.
        int bytesPerSecond=wav.Length>=32&&Encoding.ASCII.GetString(wav,0,4)=="RIFF"
            ?BitConverter.ToInt32(wav,28):BytesPerSecond;
        return (wav.Length-44d)/(bytesPerSecond>0?bytesPerSecond:BytesPerSecond);
    }
    void Close(){if(_open){Send("close bjbvoice");_open=false;}}
    static int Send(string command)
    {try{return mciSendString(command,null,0,System.IntPtr.Zero);}catch(Exception ex) when(ex is DllNotFoundException or EntryPointNotFoundException){return -1;}}
    public void Dispose(){Cancel();}
}
