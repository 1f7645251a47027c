SIMISA@@@@@@@@@@JINX0P0t______

Serial ( 1 )
TrackPDPs ( 3
	TrackPDP ( -6376 14345 -880 0 0 1 1 )
	TrackPDP ( -6376 14345 -500 0 0 2 1 )
	TrackPDP ( -6376 14345 80 0 0 1 1 )
)
TrackPath (
	TrPathName ( "Ida" )
	Name ( "Ida" )
	TrPathStart ( "A" )
	TrPathEnd ( "B" )
	TrPathNodes ( 3
		TrPathNode ( 00000000 1 4294967295 0 )
		TrPathNode ( 00000002 2 4294967295 1 )
		TrPathNode ( 00000000 4294967295 4294967295 2 )
	)
)
