-- Stand-in for LibAddonMenu-2.0: registers an empty library table.
LibAddonMenu2 = LibAddonMenu2 or {}
