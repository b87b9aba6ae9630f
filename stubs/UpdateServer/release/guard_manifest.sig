Not a signature: only the owner's key signs a release, and that key is not to be had.
