/*
 * Describes one found export: its path, platform, account, broker, currency and UTC last write
 * time.
 */
using System;

sealed class ExportFile
{
    public string PathName { get; set; }
    public string Platform { get; set; }
    public string Account { get; set; }
    public string Broker { get; set; }
    public string Currency { get; set; }
    public DateTime Updated { get; set; }
}
