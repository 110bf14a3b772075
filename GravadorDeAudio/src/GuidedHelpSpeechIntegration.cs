/*
 * Routes guided help's speech and interruptions through the speech controller and forwards its
 * extra keys to help, which stops handling shortcuts itself. Disconnect undoes each assignment.
 */
using System.Windows.Forms;
using AjudaGuiada;
using FalaNativa;

public static class GuidedHelpSpeechIntegration
{
    public static void Connect(GuidedHelpController help, WinFormsSpeechController speech)
    {
        help.SpeechOutput = speech.Say;
        help.InterruptSpeech = speech.StopSpeech;
        help.AutoHandleShortcuts = false;

        speech.ExtraKeyHandler = key => help.HandleKey(key, false);
    }

    public static void Disconnect(GuidedHelpController help, WinFormsSpeechController speech)
    {
        speech.ExtraKeyHandler = null;
        help.SpeechOutput = null;
        help.InterruptSpeech = null;
        help.AutoHandleShortcuts = true;
    }
}
