namespace DorveFen.Nova;
