/*
 * Turns the NUL-separated output of git status --porcelain=v2 -z --branch into one GitStatus.
 * Header lines beginning with "# " fill in the branch, oid, upstream, ahead/behind and stash
 * fields. Every other record adds a GitChange or is skipped.
 */
using System;
using System.Collections.Generic;

namespace MeltaVik.Standalone.Versions {

  // ---------------------------------------------------------------
  //  What the live view needs every few seconds, from one command
  //  `git status --porcelain=v2 -z --branch` tells the branch,
  //  whether it tracks anything, how far it is ahead and behind, and
  //  every file that differs from the last save; detached and unborn
  //  are answers of their own.  `-z` keeps the separator a NUL byte,
  //  so file names need no unquoting.
  // ---------------------------------------------------------------
  internal sealed class GitChange {
    public string Path;
    public string Orig;     // the old name of a rename or copy
    public string Letter;   // what the files panel prints
    public bool Staged;     // staged but not yet saved
    public bool Conflict;
    public bool Untracked;
  }

  internal sealed class GitStatus {
    public string Branch;       // null while detached or unborn
    public string Oid;          // null while unborn
    public string Upstream;     // null while nothing tracks the branch
    public bool Detached;       // HEAD names no branch
    public bool Unborn;         // the repository has never been saved
    public int Ahead;
    public int Behind;
    public int Stash;           // number of stash entries
    public readonly List<GitChange> Changes = new List<GitChange>();

    public static GitStatus Parse(string z) {
      var s=new GitStatus();
      if (z==null) return s;
      // The trailing NUL produces an empty last piece, which the length check below skips.
      var f=z.Split('\0');
      for (int i=0; i < f.Length; i++) {
        string rec=f[i];
        if (rec.Length < 2) continue;
        if (rec.StartsWith("# ")) {
          var kv=rec.Substring(2).Split(new[]{' '}, 2);
          string val=kv.Length>1 ? kv[1] : "";
          if      (kv[0]=="branch.oid")      { s.Unborn = val=="(initial)"; s.Oid = s.Unborn ? null : val; }
          else if (kv[0]=="branch.head")     { s.Detached  = val=="(detached)"; s.Branch = s.Detached ? null : val; }
          else if (kv[0]=="branch.upstream") { s.Upstream = val; }
          else if (kv[0]=="branch.ab") {
            // "+2 -0": commits ahead of and behind the upstream
            string[] d=val.Split(' ');
            if (d.Length==2) {
              int n;
              // For "+2 -0", the trimmed pieces are "2" and "0", so Ahead becomes 2 and Behind
              // becomes 0. Pieces that do not parse leave the previous values unchanged.
              if (int.TryParse(d[0].TrimStart('+'), out n)) s.Ahead  = n;
              if (int.TryParse(d[1].TrimStart('-'), out n)) s.Behind = n;
            }
          }
          else if (kv[0]=="stash") { int n; if (int.TryParse(val, out n)) s.Stash = n; }
          continue;
        }
        char kind=rec[0];
        // "? docs/new file.txt" becomes the path "docs/new file.txt"; everything after "? " is the
        // name.
        if (kind=='?') { s.Changes.Add(new GitChange{Path=rec.Substring(2), Letter="U", Untracked=true}); continue; }
        // Ignored files are never listed.
        if (kind=='!') continue;
        // Field counts for ordinary (1), rename or copy (2) and unmerged (u) records. Splitting
        // into exactly that many fields keeps a path that contains spaces whole in the last one.
        int cols = kind=='u' ? 11 : kind=='2' ? 10 : kind=='1' ? 9 : 0;
        if (cols==0) continue;
        var c=rec.Split(new[]{' '}, cols);
        // Records with too few fields are dropped without adding a change.
        if (c.Length < cols) continue;
        string xy=c[1];                          // X = index, Y = worktree
        var ch=new GitChange{ Path=c[cols-1], Staged = xy[0]!='.' };
        // With -z, the old name of a rename arrives as the next NUL record, so i moves past it and
        // the loop does not read it as a record of its own.
        if (kind=='2' && i+1 < f.Length) ch.Orig=f[++i];
        if (kind=='u') { ch.Conflict=true; ch.Letter="!"; }
        else {
          // The worktree letter wins when both sides differ. "AM" shows "M", "M." shows "M" and
          // ".D" shows "D".
          char m = xy[1]!='.' ? xy[1] : xy[0];   // whichever side differs
          ch.Letter = m=='T' ? "M" : m.ToString();  // a type change shows as a modification
        }
        s.Changes.Add(ch);
      }
      return s;
    }
  }
}
