Placeholder for the MT4 indicator ElvoVelJournal.mq4 (MetaTrader code, not built here).
