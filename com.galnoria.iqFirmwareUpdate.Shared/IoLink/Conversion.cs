namespace com.galnoria.iqFirmwareUpdate.Shared.IoLink
{
    /// <summary>
    /// Encoding/decoding method
    /// </summary>
    /// <typeparam name="T1"></typeparam>
    /// <typeparam name="T2"></typeparam>
    /// <param name="from"></param>
    /// <returns></returns>
    public delegate T2 Conversion<T1, T2>(T1 from);
}
