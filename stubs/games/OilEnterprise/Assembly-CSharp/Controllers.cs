// Stand-in for Oil Enterprise's TimeController and MCP: only the static instances and fields part 007
// reads by name (TimeController.inst and its tc, MCP.i with its tc and lcont). Plain.
public class TimeController
{
    public static TimeController inst;
    public object tc;
}

public class MCP
{
    public static MCP i;
    public TimeController tc;
    public object lcont;
}
