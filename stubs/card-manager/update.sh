#!/usr/bin/env bash
# Stand-in for a Card Manager update program: it only says that it ran.
echo "Card Manager stand-in update program ran"
