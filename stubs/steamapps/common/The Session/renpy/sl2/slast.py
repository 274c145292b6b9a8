# Stand-in for the game's renpy/sl2/slast.py (Steam build 23911781): the real file can't ship here.
# The tool never runs it; it only pins these bytes and swaps them for one of the patched forms.

class SLScreen(object):
    """A screen language screen; the gallery and extras screens read their unlocks through it."""

    def __init__(self, name):
        self.name = name

    def execute(self, context):
        return context
