#!/usr/bin/env bash
# Stand-in for a Card Manager install program: it only says that it ran.
echo "Card Manager stand-in install program ran"
