Placeholder for the MT4 indicator include JournalCommon.mqh (MetaTrader code, not built here).
