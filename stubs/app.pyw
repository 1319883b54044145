# Stand-in for the bundled Python app that launcher.exe starts (not part of this code): each start
# appends one line to app.log beside it, the mode and then every path of the --list file, tab-separated.
import os
import sys

args = sys.argv[1:]
entry = [args[0]]
if '--list' in args:
    with open(args[args.index('--list') + 1], encoding='utf-8') as listed:
        entry += listed.read().splitlines()
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), 'app.log'), 'a', encoding='utf-8') as log:
    log.write('\t'.join(entry) + '\n')
