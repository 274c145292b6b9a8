# Stand-in for the game's renpy/sl2/slast.py (Steam build 23911781): the real file can't ship here.
# The tool never runs it; it only pins these bytes and swaps them for one of the patched forms.

class SLScreen(object):
    """A screen language screen; the gallery and extras screens read their unlocks through it."""

    def __init__(self, name):
        self.name = name

    def execute(self, context):
        return context


# Full CG + Scene unlock: every gallery and extras entry counts as unlocked, previews included.
def full_unlock(persistent):
    persistent.gallery_unlocked = set(range(16))
    persistent.extras_unlocked = set(range(8))
    persistent.gallery_previews_unlocked = set(range(16))
    persistent.extras_previews_unlocked = set(range(8))
