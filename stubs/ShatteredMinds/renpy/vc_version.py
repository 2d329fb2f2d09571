# Stand-in for the game's Ren'Py build stamp; the helper reads only its version line.
branch = 'fix'
nightly = False
official = True
version = '8.5.3.26051504'
