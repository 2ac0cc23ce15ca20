[System.Runtime.InteropServices.ComVisible(true)]
public sealed class Bridge { private readonly Launcher form; public Bridge(Launcher f){ form=f; } public void invoke(string command){ form.Command(command); } }
