# Stand-in data: writes ShatteredMinds/game/saves/persistent the way Ren'Py saves persistent data
# (a zlib-compressed pickle of a renpy.persistent.Persistent), with stand-in classes of Ren'Py's names.
import os, pickle, sys, types, zlib

def stand_in(module, name, base=object):
    for part in ("renpy", module):
        sys.modules.setdefault(part, types.ModuleType(part))
    cls = type(name, (base,), {"__module__": module})
    setattr(sys.modules[module], name, cls)
    return cls

RevertableDict = stand_in("renpy.revertable", "RevertableDict", dict)
RevertableList = stand_in("renpy.revertable", "RevertableList", list)
RevertableSet = stand_in("renpy.revertable", "RevertableSet", set)
Preferences = stand_in("renpy.preferences", "Preferences")
Persistent = stand_in("renpy.persistent", "Persistent")

preferences = Preferences()
preferences.fullscreen, preferences.text_cps, preferences.volumes = False, 40, {"music": 0.7, "sfx": 1.0}
persistent = Persistent()
persistent._preferences = preferences
persistent._seen_images = {("cg", "beach"): True, ("cg", "library"): True, ("bg", "school"): True}
persistent._seen_ever = {"start": True, "scene_rooftop": True}
persistent._chosen = RevertableDict({("chapter1", "Stay"): True})
persistent._seen_translates = RevertableSet({"start_a1b2c3"})
persistent.endings = RevertableList(["ending_quiet"])

path = os.path.join(os.path.dirname(os.path.abspath(__file__)), "ShatteredMinds", "game", "saves", "persistent")
with open(path, "wb") as f:
    f.write(zlib.compress(pickle.dumps(persistent, 5)))
