namespace Telvador
{
    /// <summary>
    /// 桌面连接协议
    /// </summary>
    public enum Protocol
    {
        RDP,
        SPICE,
        MSTSC
    }

    /// <summary>
    /// 桌面类型
    /// </summary>
    public enum DesktopType
    {
        UNDEFINED,
        FREE,
        STATIC,
        COURSE,
        TEMPLATE
    }

    /// <summary>
    /// 终端注册状态
    /// </summary>
    public enum TerminalStatus
    {
        Unverified,
        Unregistered,
        Waiting,
        Approved,
        Rejected
    }

    /// <summary>
    /// Spice客户端启动结果
    /// </summary>
    public enum SpiceStatus
    {
        SUCCESS = 0,
        UNKNOWN
    }

    /// <summary>
    /// Spice图像压缩方式，前六项的值是 SpiceConnection 中压缩参数数组的下标，AUTO 表示不指定
    /// </summary>
    public enum SpicePreferredCompression
    {
        AUTO_GLZ,
        AUTO_LZ,
        QUIC,
        GLZ,
        LZ,
        OFF,
        AUTO
    }
}
