# Stand-in for the game's game/script.rpy: a few lines that Hashes pins, so Validate has a game script to check.
label start:
    "The Session"
    return
